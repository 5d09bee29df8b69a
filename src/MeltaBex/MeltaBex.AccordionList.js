// Client behaviour of the MeltaBex accordion. A section is the element "<accordion ClientID>_UL<index>".
var AccordionListSettings = {};

function AccordionListSection(accordionId, index) {
    return AltjQuery(document.getElementById(accordionId + "_UL" + index));
}

function AccordionListSections(accordionId) {
    return AltjQuery(document.getElementById(accordionId)).find("ul").filter(function () {
        return this.id.indexOf(accordionId + "_UL") == 0;
    });
}

// Sets up every accordion inside the web part: always open shows every section, all collapsed
// hides every section, otherwise only section startIndex (0 = first) is open.
function initAccordionList(webPartId, allCollapsed, collapsible, startIndex, alwaysOpen) {
    AltjQuery(document.getElementById(webPartId)).find("ul.AccordionList").each(function () {
        var accordionId = AltjQuery(this).parent().attr("id");
        AccordionListSettings[accordionId] = { collapsible: collapsible, alwaysOpen: alwaysOpen };
        var sections = AccordionListSections(accordionId);
        if (alwaysOpen) {
            sections.show();
        } else {
            sections.hide();
            if (allCollapsed != "1") {
                AccordionListSection(accordionId, parseInt(startIndex, 10)).show();
            }
        }
    });
}

// Opens that section and closes the others; the open one closes only when collapsible.
function AccordionListCheck(accordionId, index) {
    var settings = AccordionListSettings[accordionId] || {};
    if (settings.alwaysOpen) return;
    var section = AccordionListSection(accordionId, index);
    if (section.is(":visible")) {
        if (settings.collapsible) section.hide();
        return;
    }
    AccordionListSections(accordionId).hide();
    section.show();
}

// Opens or closes that one section alone.
function SwitchIndependent(accordionId, index) {
    var settings = AccordionListSettings[accordionId] || {};
    if (settings.alwaysOpen) return;
    AccordionListSection(accordionId, index).toggle();
}
