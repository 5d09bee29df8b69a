/*
 * Drives the edit pane that the host shows for edit= in the query, as a browser would. It reads
 * the pane, posts its form back with changed fields through Host.Post, and checks the selected
 * options, the rendered part and the saved page file. One theory runs the list editors of both the
 * accordion and the tabs part. Other tests check the advanced list editor on another site, with an
 * invalid site URL, and across a save and reload. Controls are addressed by generated names such
 * as ACEditor$ctl03, so these tests depend on the editors' control order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The tool pane (?edit=) with the parts' editors.</summary>
    public class ToolPaneTests
    {
        /// <summary>
        /// The sub-site URL, the Tasks list ID and the Status field ID, all from the example farm,
        /// are used as picked and expected values.
        /// </summary>
        private const string Team = "http://intranet.contoso.com/team";
        private const string Tasks = "0b1e5a6e-0000-4000-8000-000000000005";
        private const string Status = "f5000000-0000-4000-8000-000000000001";

        /// <summary>
        /// The start of a selected option as the page renders it, so a check covers both the chosen
        /// value and its caption.
        /// </summary>
        private static string Selected(string value)
        {
            return "<option selected=\"selected\" value=\"" + value + "\">";
        }

        [Theory]
        [InlineData("MeltaBex1", "ACEditor", "Accordion Connection")]
        [InlineData("TabsList1", "TBEditor", "Tabs Connection")]
        public void ListEditorSyncsPicksAnotherListAndFieldAndSaves(string part, string editor, string title)
        {
            using (Host host = new Host())
            {
                string query = "user=contoso%5Calice&edit=" + part;
                string pane = host.Get(query);
                Assert.Contains("<legend>" + title + "</legend>", pane);
                Assert.Contains(Selected("http://intranet.contoso.com") + "Root (current)</option>", pane);
                Assert.Contains(Selected("0b1e5a6e-0000-4000-8000-000000000001") + "Projects</option>", pane);
                // Single makes sure the Projects list is offered only once.
                Assert.Single(Regex.Matches(pane, ">Projects</option>"));
                Assert.Contains(Selected("f1000000-0000-4000-8000-000000000001") + "Category</option>", pane);

                // Naming ctl00 as __EVENTTARGET imitates the site drop-down's postback, after
                // which the pane offers the sub-site's lists with Tasks selected.
                pane = host.Post(pane, query, new Dictionary<string, string> { { editor + "$ctl00", Team }, { "__EVENTTARGET", editor + "$ctl00" } });
                Assert.Contains(Selected(Tasks) + "Tasks</option>", pane);

                // ctl03 picks the Status field and OK saves; ctl08 is sent only when this editor
                // renders it.
                var choices = new Dictionary<string, string> { { editor + "$ctl03", Status }, { "OK", "OK" } };
                if (pane.Contains("name=\"" + editor + "$ctl08\""))
                    choices[editor + "$ctl08"] = "fa564e0f-0c70-4ab9-b863-0177e6ddd247";
                string page = host.Post(pane, query, choices);
                // After OK the pane is gone, and the part shows the Tasks items grouped by Status.
                Assert.DoesNotContain("class=\"ToolPane\"", page);
                Assert.Contains(">Open</a>", Host.Part(page, part));
                Assert.Contains("Write report", Host.Part(page, part));

                // A fresh GET shows the saved site, list and field as selected.
                pane = host.Get(query);
                Assert.Contains(Selected(Team) + "/team</option>", pane);
                Assert.Contains(Selected(Tasks) + "Tasks</option>", pane);
                Assert.Contains(Selected(Status) + "Status</option>", pane);
            }
        }
    
        [Fact]
        public void ListEditorOnASiteWithoutAListToView()
        {
            // The farm edit denies the Tasks list to one user, so that user's pane keeps the site
            // selected but does not offer the list.
            using (Host host = new Host(Host.Set("MeltaBex1", "SiteName", Team, "ListName", Tasks, "GroupField", Status),
                farm: farm => farm.Descendants("list").Single(l => (string)l.Attribute("title") == "Tasks").SetAttributeValue("deny", "contoso\\carol")))
            {
                string pane = host.Get("user=contoso%5Ccarol&edit=MeltaBex1");
                Assert.Contains(Selected(Team) + "/team</option>", pane);
                Assert.DoesNotContain(">Tasks</option>", pane);
            }
        }

        [Fact]
        public void FieldOrTemplateSwitch()
        {
            using (Host host = new Host())
            {
                string query = "user=contoso%5Calice&edit=MeltaBex1";
                string pane = host.Get(query);
                // ctl07 switches between field and template: the default pane renders ctl09 only,
                // and posting 0 swaps in ctl08.
                Assert.Contains("name=\"ACEditor$ctl09\"", pane);
                Assert.DoesNotContain("name=\"ACEditor$ctl08\"", pane);

                pane = host.Post(pane, query, new Dictionary<string, string> { { "ACEditor$ctl07", "0" } });
                Assert.DoesNotContain("name=\"ACEditor$ctl09\"", pane);
                Assert.Contains("name=\"ACEditor$ctl08\"", pane);
            }
        }

        [Fact]
        public void AdvListEditorOnAnotherSiteAndOnAWebWithoutEvents()
        {
            // Adds a list with template 106 and one view to the team web, so the advanced part can
            // point at a list on another site.
            System.Action<XDocument> calendar = farm => farm.Descendants("web").Single(w => (string)w.Attribute("url") == Team)
                .Add(new XElement("list", new XAttribute("id", System.Guid.NewGuid()), new XAttribute("title", "Team calendar"), new XAttribute("template", "106"),
                    new XElement("view", new XAttribute("title", "Team view"))));
            using (Host host = new Host(Host.Set("AdvWebPart1", "SiteUrl", Team, "ListName", "Team calendar", "ViewName", "Team view"), farm: calendar))
            {
                string pane = host.Get("user=contoso%5Calice&edit=AdvWebPart1");
                Assert.Contains(Selected("Team calendar") + "Team calendar</option>", pane);
                Assert.Contains(Selected("Team view") + "Team view</option>", pane);
                // Requested under team/, the pane still renders the info link script.
                Assert.Contains("OpenInfotContent", host.Get("user=contoso%5Calice&edit=AdvWebPart1", "team/"));
            }
        }

        [Fact]
        public void AdvListEditorRoundTripAndInvalidSiteUrl()
        {
            using (Host host = new Host())
            {
                string query = "user=contoso%5Calice&edit=AdvWebPart1";
                string pane = host.Get(query);
                Assert.Contains(Selected("Events") + "Events</option>", pane);
                Assert.Contains("<option value=\"Calendar\">Calendar</option>", pane);
                Assert.Contains("<a href=\"javascript:OpenInfotContent();\"> (i)</a>", pane);
                Assert.Contains("<a href=\"javascript:OpenInfotDetails();\"> (i)</a>", pane);

                // A URL outside the farm gives an alert and an emptied site field; the next post
                // is built from the earlier pane, not from this one.
                string invalid = host.Post(pane, query, new Dictionary<string, string> { { "AdvEditor$ctl00", "http://nowhere.example" } });
                Assert.Contains("alert('Site Url is invalid!');", invalid);
                Assert.Equal("", Host.Form(invalid)["AdvEditor$ctl00"]);

                pane = host.Post(pane, query, new Dictionary<string, string> { { "AdvEditor$ctl00", "http://intranet.contoso.com" } });
                Assert.DoesNotContain("alert(", pane);
                // Sets the view, both templates, the title URL box and its URL, then saves with
                // OK; the page file then holds each property, with the template markup
                // XML-escaped.
                host.Post(pane, query, new Dictionary<string, string>
                {
                    { "AdvEditor$ctl02", "Calendar" }, { "AdvEditor$ctl03", "<b>[Row.Title]</b>" }, { "AdvEditor$ctl04", "<p>[Row.Location]</p>" },
                    { "AdvEditor$ctl05", "on" }, { "AdvEditor$ctl06", "/e?ID=[Row.ItemID]" }, { "OK", "OK" }
                });
                string saved = File.ReadAllText(host.PagePath);
                foreach (string property in new[] { "SiteUrl\">http://intranet.contoso.com<", "ListName\">Events<", "ViewName\">Calendar<",
                    "ContentTemplate\">&lt;b&gt;[Row.Title]&lt;/b&gt;<", "DetailsTemplate\">&lt;p&gt;[Row.Location]&lt;/p&gt;<", "UseTitleUrl\">True<", "TitleUrl\">/e?ID=[Row.ItemID]<" })
                    Assert.Contains("<property name=\"" + property, saved);

                // After a reload the pane shows the saved values, and a post with the view cleared
                // still shows the saved content template in its textarea.
                pane = host.Get(query);
                Assert.Contains(Selected("Calendar") + "Calendar</option>", pane);
                Assert.Contains("value=\"http://intranet.contoso.com\"", pane);
                Assert.Contains("&lt;p&gt;[Row.Location]&lt;/p&gt;</textarea>", pane);
                pane = host.Post(pane, query, new Dictionary<string, string> { { "AdvEditor$ctl02", "" } });
                Assert.Contains("&lt;b&gt;[Row.Title]&lt;/b&gt;</textarea>", pane);
            }
        }
    }
}
