/*
 * Renders SharePoint list data for a list web control: it loads a list's items as a sorted
 * DataView and fills an HTML content template once per item. GetDataViewFromList picks the view (a
 * view name from a web part connection wins when the list has it) and builds a sort expression
 * from field GUIDs held in the properties, so rows come out ordered by group first. GetTemplate
 * then expands tokens in a fixed order: group value, form links, table attributes, [IF.] blocks
 * and [Row.] values, and it relies on GetItemFieldValue to turn each field reference into display
 * text. The properties set by the constructor are shared by all these methods, and errors are
 * mostly handed back as text rather than thrown.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CyvaLix.Web.UI.WebControls.Lists
{
    /// <summary>
    /// Holds one list's rendering settings; the group, group sorting and content sorting fields are
    /// GUID strings, while the two directions go straight into a DataView sort expression, so they
    /// need to be ASC or DESC.
    /// </summary>
    public class ListHelper
    {
        public ListContentType ContentType { get; set; }
        public SPList List { get; set; }
        public string ViewName { get; set; }
        public string ContentTemplate { get; set; }
        /// <summary>
        /// If this is not the GUID of a list field, building the sort fails and GetDataViewFromList
        /// returns the view unsorted; [WebPart.Group] in a template is also filled from it.
        /// </summary>
        public string GroupField { get; set; }
        public string GroupSortingField { get; set; }
        public string GroupSortingFieldDirection { get; set; }
        public string ContentSortingFieldDirection { get; set; }
        /// <summary>
        /// A view name from a web part connection; when the list has such a view, it replaces
        /// ViewName at the next GetDataViewFromList call.
        /// </summary>
        public string Connection { get; set; }
        public string ContentSortingField { get; set; }

        public ListHelper(
            ListContentType contentType,
            SPList list, string viewName, string contentTemplate, string groupField, string groupSortingField, string groupSortingFieldDirection, string contentSortingField, string contentSortingFieldDirection, string connection)
        {
            this.ContentType = contentType;
            this.List = list;
            this.ViewName = viewName;
            this.ContentTemplate = contentTemplate;
            this.GroupField = groupField;
            this.GroupSortingField = groupSortingField;
            this.GroupSortingFieldDirection = groupSortingFieldDirection;
            this.ContentSortingField = contentSortingField;
            this.ContentSortingFieldDirection = contentSortingFieldDirection;
            this.Connection = connection;
        }

        /// <summary>
        /// True only for template content whose markup, compared in lower case, has a &lt;tr&gt;
        /// but no &lt;table, so the template gives table rows without the table around them.
        /// </summary>
        public bool InBrokenTableMode()
        {
            if (
                ContentType == ListContentType.Template &&
                ContentTemplate.ToLower().IndexOf("<tr>") != -1 &&
                ContentTemplate.ToLower().IndexOf("<table") == -1) return true;
            else return false;
        }

        /// <summary>
        /// View titles are compared ignoring case, so "all items" finds "All Items"; a null or
        /// empty name gives false without reading the views.
        /// </summary>
        public bool HasView(SPList list, string viewName)
        {
            if (string.IsNullOrEmpty(viewName)) return false;
            foreach (SPView view in list.Views)
                if (view.Title.ToLowerInvariant() == viewName.ToLowerInvariant()) return true;
            return false;
        }

        public DataView GetDataViewFromList(ref string errorMessage)
        {
            // Check if view is valid, else ignore
            if (!string.IsNullOrEmpty(Connection) && List != null)
            {
                if (HasView(List, Connection))
                {
                    // ViewName is overwritten, so the connection's view stays in effect for later
                    // calls even after Connection is cleared.
                    ViewName = Connection;
                }
                else
                {
                    // The missing view is only reported and loading goes on with the current
                    // ViewName; a later sorting or loading error overwrites this message instead
                    // of adding to it.
                    errorMessage = @"ViewName received from web part conenction does not exist!<br>";
                }
            }

            if (List != null)
            {
                try
                {
                    SPListItemCollection items;
                    if (!string.IsNullOrEmpty(ViewName))
                    {
                        try
                        {
                            // Any failure reading the named view falls back to every item in the
                            // list, with no view filter.
                            items = List.GetItems(List.Views[ViewName]);
                        }
                        catch
                        {
                            items = List.Items;
                        }
                    }
                    else
                    {
                        items = List.Items;
                    }

                    DataTable data = items.GetDataTable();
                    DataView returnView = data.DefaultView;
                    try
                    {
                        string sortingString;
                        // Sort order is the group sorting field first, then the group field
                        // ascending, then the content field; e.g. group sorting Priority DESC,
                        // group Category and content Title ASC give "Priority DESC, Category ASC,
                        // Title ASC", using internal names.
                        if (!string.IsNullOrEmpty(GroupSortingField))
                        {
                            sortingString = List.Fields[new Guid(GroupSortingField)].InternalName +
                                            @" " + GroupSortingFieldDirection + @", " +
                                            List.Fields[new Guid(GroupField)].InternalName + " ASC";
                        }
                        else
                        {
                            sortingString = List.Fields[new Guid(GroupField)].InternalName + " ASC";
                        }
                        if (!string.IsNullOrEmpty(ContentSortingField))
                        {
                            sortingString += ", " + List.Fields[new Guid(ContentSortingField)].InternalName + " " +
                                             ContentSortingFieldDirection;
                        }

                        returnView.Sort = sortingString;
                    }
                    catch (Exception exception)
                    {
                        // A bad GUID or field only costs the sorting: the message is set and the
                        // unsorted view is still returned below.
                        errorMessage = "<ErrorOnGetDataViewFromListSorting Error=" + exception.Message + "(" +
                                        exception.StackTrace + ")" + List.Title + "></ErrorOnGetDataViewFromListSorting>";
                    }
                    return returnView;
                }
                catch (Exception exception)
                {
                    // Failures reading the items give null along with this message.
                    errorMessage = "<ErrorOnGetDataViewFromList Error=" + exception.Message + "(" + exception.StackTrace +
                                    ")" + List.Title + "></ErrorOnGetDataViewFromList>";
                    return null;
                }
            }
            else
            {
                // With no list, null is returned and errorMessage is left as the caller passed it.
                return null;
            }
        }

        /// <summary>
        /// Appends a fixed notice and spacing; controls already in the collection stay.
        /// </summary>
        public void CreateNoListFound(ControlCollection controls)
        {
            controls.Add(new LiteralControl("Error loading list or list is empty."));
            controls.Add(new LiteralControl("<br>&nbsp;<br>"));
        }

        /// <summary>
        /// Each step sees the output of the one before, so a [Row.] token inside an [IF.] block is
        /// expanded only if the block is kept. Any exception in the steps replaces the whole result
        /// with a generic syntax error text.
        /// </summary>
        public string GetTemplate(string template, SPListItem item)
        {
            try
            {
                if (template.IndexOf("[WebPart.Group]") != -1)
                {
                    // The group value goes in as GetItemFieldValue returns it; when that is null,
                    // String.Replace removes the token.
                    template = template.Replace("[WebPart.Group]", GetItemFieldValue(item, GroupField));
                }

                if (template.IndexOf("[Row.EditUrl]") != -1 ||
                    template.IndexOf("[Row.EditJavaScript]") != -1 ||
                    template.IndexOf("[Row.ViewUrl]") != -1 ||
                    template.IndexOf("[Row.ViewJavaScript]") != -1)
                {
                    // Links use the list's default forms with the item ID, e.g. item 5 gives the
                    // display form URL followed by "?ID=5"; the JavaScript variants pass the same
                    // URL to OpenPopUpPage with RefreshPage, which must exist on the page.
                    string display = List.DefaultDisplayFormUrl + "?ID=" + item.ID;
                    string edit = List.DefaultEditFormUrl + "?ID=" + item.ID;
                    template = template.Replace("[Row.EditUrl]", edit);
                    template = template.Replace("[Row.EditJavaScript]",
                                                "OpenPopUpPage('" + edit + "', RefreshPage); return false;");
                    template = template.Replace("[Row.ViewUrl]", display);
                    template = template.Replace("[Row.ViewJavaScript]",
                                                "OpenPopUpPage('" + display + "', RefreshPage); return false;");
                }

                if (template.IndexOf("<table", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    if (template.IndexOf("cellspacing=", StringComparison.OrdinalIgnoreCase) == -1)
                    {
                        // Inserts after the six characters of the first "<table", e.g. "<table
                        // class='x'>" becomes "<table cellspacing=\"0\" class='x'>". Only the
                        // first table gets it, and the check looks anywhere in the template, so
                        // one existing cellspacing on any table skips this.
                        var newPos = template.IndexOf("<table", StringComparison.OrdinalIgnoreCase);
                        template = template.Substring(0, newPos + 6) + " cellspacing=\"0\"" + template.Substring(newPos + 6);
                    }

                    if (template.IndexOf("cellpadding=", StringComparison.OrdinalIgnoreCase) == -1)
                    {
                        var newPos = template.IndexOf("<table", StringComparison.OrdinalIgnoreCase);
                        template = template.Substring(0, newPos + 6) + " cellpadding=\"0\"" + template.Substring(newPos + 6);
                    }
                }


                if (!string.IsNullOrEmpty(template))
                {
                    if (template.IndexOf("[IF.") != -1)
                    {
                        // Each pass removes one block, taking the first [IF.] and the first
                        // [ENDIF] after it, so blocks go left to right until none is left. A
                        // missing closing "]" makes Substring throw, and the catch below reports a
                        // syntax error.
                        while (template.IndexOf("[IF.") != -1)
                        {
                            int startPos = template.IndexOf("[IF.");
                            var endPos = template.IndexOf("]", startPos);
                            var templateIfBefore = template.Substring(0, startPos);
                            var templateIfField = template.Substring(startPos + 4,
                                                                        endPos - startPos - 4);
                            var templateIfAfter = template.Substring(endPos + 1, template.Length - endPos - 1);
                            // The block is kept when the value is non-null; an empty string still
                            // counts as present, and a field error returns a non-null error span,
                            // which keeps the block too.
                            var ifContainsValue = GetItemFieldValue(item, templateIfField);
                            int endifPos;
                            if (templateIfAfter.IndexOf("[ENDIF]") != -1)
                            {
                                endifPos = templateIfAfter.IndexOf("[ENDIF]");
                                var templateIfContent = templateIfAfter.Substring(0, endifPos);
                                // 7 is the length of "[ENDIF]".
                                templateIfAfter = templateIfAfter.Substring(endifPos + 7);
                                if (ifContainsValue != null)
                                {
                                    template = templateIfBefore + templateIfContent + templateIfAfter;
                                }
                                else
                                {
                                    template = templateIfBefore + templateIfAfter;
                                }
                            }
                            else
                            {
                                // A missing [ENDIF] discards the whole template for this message
                                // and stops the loop.
                                template = "Syntax error in template (missing '[ENDIF]')!";
                                break;
                            }
                        }
                    }
                }


                if (!string.IsNullOrEmpty(template))
                {
                    if (template.IndexOf("[Row.") != -1)
                    {
                        // Replaces tokens one at a time from the left. The search goes on after
                        // each spliced-in value, so a field value that itself contains "[Row." is
                        // not processed again.
                        int searchPos = 0;
                        while (template.IndexOf("[Row.", searchPos) != -1)
                        {
                            int startPos = template.IndexOf("[Row.", searchPos);
                            var endPos = template.IndexOf("]", startPos);
                            var templateRowBefore = template.Substring(0, startPos);
                            var templateRowField = template.Substring(startPos + 5, endPos - startPos - 5);
                            var templateRowAfter = template.Substring(endPos + 1, template.Length - endPos - 1);
                            var templateRowValue = GetItemFieldValue(item, templateRowField);
                            template = templateRowBefore + templateRowValue + templateRowAfter;
                            searchPos = templateRowBefore.Length + (templateRowValue ?? "").Length;
                        }
                    }
                }
                // Handles whatever the token pass left, such as "Row." without a leading bracket
                // or inside a spliced field value: every "Row." anywhere becomes the not-found
                // text and every "]" in the whole template is removed. The replacement holds no
                // "Row.", so one pass ends the loop.
                while (template.IndexOf("Row.") != -1)
                {
                    template = template.Replace("Row.", "Row not found: ");
                    template = template.Replace("]", "");
                }
            }
            catch
            {                
                    template = "Syntax error in Template!";
            }
            return template;
        }

        /// <summary>
        /// Screens strings before the Guid constructor, so plain field names and indexes are told
        /// apart without an exception.
        /// </summary>
        private static Regex guidRegEx = new Regex("^[A-Fa-f0-9]{32}$|^({|\\()?[A-Fa-f0-9]{8}-([A-Fa-f0-9]{4}-){3}[A-Fa-f0-9]{12}(}|\\))?$|^({)?[0xA-Fa-f0-9]{3,10}(, {0,1}[0xA-Fa-f0-9]{3,6}){2}, {0,1}({)([0xA-Fa-f0-9]{3,4}, {0,1}){7}[0xA-Fa-f0-f0-9]{3,4}(}})$", RegexOptions.Compiled);
        /// <summary>
        /// Gives false and Guid.Empty for null, empty or non-matching text; a string that matches
        /// the pattern but that the constructor rejects still throws.
        /// </summary>
        public static bool GuidTryParse(string s, out Guid result)
        {
            if (!string.IsNullOrEmpty(s) && guidRegEx.IsMatch(s))
            {
                result = new Guid(s);
                return true;
            }

            result = Guid.Empty;
            return false;
        }
    
        /// <summary>
        /// Resolves a field reference to display text. One option may follow the first dot, e.g.
        /// "Link.Description" gives field "Link" and option "Description". The field is found by
        /// numeric index, GUID, display title, or else internal name. Returns HTML-encoded text,
        /// raw text for rich-text multi-line fields, null when the item has no value, or on error a
        /// span naming the field.
        /// </summary>
        public string GetItemFieldValue(SPListItem item, string field)
        {
            SPField spField = null;
            object returnValue = null;
            string fieldName = "";
            string option = "";
            if (field.IndexOf(".") != -1)
            {
                fieldName = field.Substring(0, field.IndexOf("."));
                option = field.Substring(field.IndexOf(".") + 1);
            }
            else
            {
                fieldName = field;
            }

            Guid lookupGuid;
            // This runs outside the try below, so anything it throws reaches the caller instead of
            // becoming the error span.
            bool isGuid = GuidTryParse(fieldName, out lookupGuid);
            try
            {                            
                // Gives the URL of the first attachment by file name order, HTML-encoded, or an
                // empty string when reading the attachments fails; any option is ignored.
                if (fieldName.ToUpper() == "ATTACHMENT")
                {
                    try
                    {
                        return SPHttpUtility.HtmlEncode(
                            item.Attachments.Cast<string>().OrderBy(file => file).Select(
                                file =>
                                SPUrlUtility.CombineUrl(item.Attachments.UrlPrefix,
                                                        file)).FirstOrDefault());
                    }
                    catch
                    {
                        return string.Empty;
                    }
                }

                if (List.BaseType == SPBaseType.DocumentLibrary)
                {
                    // In a document library Name is the file name and Name.URL the encoded
                    // absolute URL; any other option gives an empty string.
                    if (fieldName.ToUpper() == "NAME")
                    {
                        if (string.IsNullOrEmpty(option))
                        {
                            returnValue = item.Name;
                        }
                        else if (option.ToUpper() == "URL")
                        {
                            returnValue = item[SPBuiltInFieldId.EncodedAbsUrl];
                        }
                        return returnValue == null ? string.Empty : SPHttpUtility.HtmlEncode(returnValue.ToString());
                    }
                }

                int fieldIndex;
                // With a numeric index, the field at that index gives the type, and its internal
                // name is used for the formatting below.
                if (int.TryParse(fieldName, out fieldIndex))
                {
                    spField = List.Fields[fieldIndex];
                    returnValue = item[fieldIndex];
                    fieldName = spField.InternalName;
                }
                else
                {
                    // A display name that no field has gives null here rather than the indexer's
                    // exception.
                    spField = isGuid ? List.Fields[lookupGuid] : List.Fields.Cast<SPField>().FirstOrDefault(f => f.Title == fieldName);
                    // The value is read with the given string before the internal-name fallback
                    // for spField, so that fallback only affects how the value is formatted.
                    returnValue = isGuid ? item[lookupGuid] : item[fieldName];
                    if (spField == null)
                    {
                        spField = List.Fields.GetFieldByInternalName(fieldName);
                    }
                }

                // Replace with internalname to ease the parameters
                if (isGuid)
                {
                    // The internal name taken from the item's own field collection is what
                    // GetFormattedValue is given below.
                    fieldName = item.Fields[lookupGuid].InternalName;
                }

                // Without a field or a value, no type formatting happens: a value with no known
                // field is encoded as it stands, and a null value gives null.
                if (spField != null && returnValue !=null)
                {
                    if (spField is SPFieldUser)
                    {
                        // Is User Field
                        var userField = (SPFieldUser) spField;
                        // Multi-user fields give a collection. Names are joined with ", " and
                        // there is no trailing separator after the last name. A group has no user,
                        // so its stored name is shown.
                        if (userField.GetFieldValue(returnValue.ToString()) is SPFieldUserValueCollection)
                        {
                            // Multivalue, loop through all and extract user names
                            var users = (SPFieldUserValueCollection) userField.GetFieldValue(returnValue.ToString());
                            returnValue = "";
                            int count = 0;
                            foreach (SPFieldUserValue val in users)
                            {
                                count ++;
                                returnValue = returnValue + (val.User != null ? val.User.Name : val.LookupValue);
                                if (count<users.Count) returnValue = returnValue + ", ";
                            }
                        }
                        else
                        {
                            var userValue = (SPFieldUserValue) userField.GetFieldValue(returnValue.ToString());
                            var user = userValue.User;
                            returnValue = user != null ? user.Name : userValue.LookupValue;
                        }
                    }
                    else
                    {
                        // Currency, date/time, lookup and multi-choice fields take the item's
                        // formatted text by internal name; the option is read only for URL fields,
                        // and field types not listed keep their raw value.
                        if (spField is SPFieldUrl)
                        {
                            // Is Url Field
                            var urlField = (SPFieldUrl)spField;
                            // With no option or with URL the address is shown; any other option,
                            // e.g. "Link.Description", shows the description.
                            var urlValue = (SPFieldUrlValue) urlField.GetFieldValue(returnValue.ToString());
                            if (string.IsNullOrEmpty(option))
                            {
                                returnValue = urlValue.Url;
                            }
                            else
                            {
                                returnValue = option.ToUpper().Equals("URL") ? urlValue.Url : urlValue.Description;
                            }
                        }
                        else if (spField is SPFieldCalculated)
                        {
                            // Is Calculated Field
                            var calcField = (SPFieldCalculated)spField;
                            // A calculated value is passed through GetFieldValueForEdit using its
                            // stored text.
                            returnValue = calcField.GetFieldValueForEdit(returnValue.ToString());
                        }
                        else if (spField is SPFieldCurrency)
                        {
                            // Is Currency Field
                            returnValue = item.GetFormattedValue(fieldName);
                        }
                        else if (spField is SPFieldDateTime)
                        {
                            // Is Date/Time Field
                            returnValue = item.GetFormattedValue(fieldName);
                        }
                        else if (spField is SPFieldLookup)
                        {
                            // Is Lookup Field
                            returnValue = item.GetFormattedValue(fieldName);
                        }
                        else if (spField is SPFieldBoolean)
                        {
                            // Is Boolean Field
                            var boolField = (SPFieldBoolean)spField;
                            returnValue = boolField.GetFieldValue(returnValue.ToString());
                            // GetFieldValue gives a bool here, shown as Yes or No.
                            if ((bool)returnValue)
                            {
                                returnValue = "Yes";
                            }
                            else
                            {
                                returnValue = "No";
                            }
                        }
                        else if (spField is SPFieldMultiChoice)
                        {
                            // Is Multiple Choice Field
                            returnValue = item.GetFormattedValue(fieldName);
                        }
                    }

                }
                if (returnValue != null)
                {
                    // Rich-text multi-line values are returned unencoded so their markup renders;
                    // everything else, the Yes/No and formatted texts included, is HTML-encoded.
                    var multiLineField = spField as SPFieldMultiLineText;
                    if (multiLineField != null && multiLineField.RichText)
                    {
                        return returnValue.ToString();
                    }
                    return SPHttpUtility.HtmlEncode(returnValue.ToString());
                }
                // Null tells GetTemplate the field has no value, which drops [IF.] blocks and
                // empties [Row.] tokens.
                return null;
            }
            catch (Exception exception)
            {
                // The exception message is encoded into the title; fieldName may already be the
                // internal name here if the failure came after it was replaced.
                return "<span title=\"" + SPHttpUtility.HtmlEncode(exception.Message) + "\">Row not found: " + SPHttpUtility.HtmlEncode(fieldName) + "</span>";                
            }
        }
    }
}
