/*
 * Checks ListHelper's template expansion, field formatting and view choice directly against the
 * example farm, without a host process. Because xUnit builds the class once per test, the
 * constructor gives every test a fresh temporary copy of the example farm, loaded and opened on
 * the root web as one user. It also builds one helper over the Projects list, with the category
 * field given by its ID. Tests then read items by ID through Item, and some assign item values
 * before reading them back.
 */
using System.IO;
using System.Threading.Tasks;
using CyvaLix.Web.UI.WebControls.Lists;
using Microsoft.SharePoint;
using Xunit;

namespace Tests
{
    /// <summary>Templates and field values over the example farm's lists.</summary>
    public class ListHelperTests
    {
        /// <summary>
        /// The Category field's ID, which is passed to the helper and also used in the theory as a
        /// field name that shows the category's text.
        /// </summary>
        private const string Category = "f1000000-0000-4000-8000-000000000001";
        private readonly SPList projects;
        private readonly ListHelper helper;

        public ListHelperTests()
        {
            // A temporary file receives the example farm, and that copy is what gets loaded.
            string farm = Path.GetTempFileName();
            File.Copy(Path.Combine(Host.Root, "stubs", "WebPartHost", "example", "farm.xml"), farm, true);
            SPFarmFile.Load(farm);
            // The current context is static; the Projects list is taken from its web.
            SPContext.Current = SPContext.Open("/", "contoso\\alice");
            projects = SPContext.Current.Web.Lists["Projects"];
            helper = new ListHelper(ListContentType.Template, projects, null, "", Category, null, null, null, null, null);
        }

        private SPListItem Item(int id)
        {
            return projects.GetItemById(id);
        }

        [Fact]
        public void TemplateReplacesRowValuesAndKeepsIfSectionsOnlyWithAValue()
        {
            const string template = "[Row.Title][IF.Owner] by [Row.Owner][ENDIF] in [WebPart.Group]";
            // Item 1 keeps its IF section, while the expected text for item 5 has it dropped; an
            // IF without ENDIF returns an error text instead of a result.
            Assert.Equal("Logo by Alice Archer in Design", helper.GetTemplate(template, Item(1)));
            Assert.Equal("Release in Test", helper.GetTemplate(template, Item(5)));
            Assert.Equal("Syntax error in template (missing '[ENDIF]')!", helper.GetTemplate("[IF.Owner][Row.Owner]", Item(1)));
        }

        [Fact]
        public void TemplateLinksAndTableAttributes()
        {
            Assert.Equal("/Lists/Projects/EditForm.aspx?ID=2", helper.GetTemplate("[Row.EditUrl]", Item(2)));
            Assert.Equal("OpenPopUpPage('/Lists/Projects/DispForm.aspx?ID=2', RefreshPage); return false;", helper.GetTemplate("[Row.ViewJavaScript]", Item(2)));
            // The expected output has cellpadding and cellspacing of 0 inserted before the
            // template's own class attribute.
            Assert.Equal("<table cellpadding=\"0\" cellspacing=\"0\" class=\"t\"><tr><td>Website</td></tr></table>",
                helper.GetTemplate("<table class=\"t\"><tr><td>[Row.Title]</td></tr></table>", Item(2)));
        }

        /// <summary>
        /// One case per field type of item 1, with its expected text; the last-but-one case
        /// addresses the category field by ID rather than by name.
        /// </summary>
        [Theory]
        [InlineData("Link", "http://example.com/logo")]
        [InlineData("Link.Description", "Logo sketch")]
        [InlineData("Team", "Alice Archer, Carol Clark")]
        [InlineData("Score", "12.5")]
        [InlineData("Budget", "$1,250.50")]
        [InlineData("Due", "3/1/2026")]
        [InlineData("Client", "Contoso")]
        [InlineData("Done", "Yes")]
        [InlineData("Tags", "red; blue")]
        [InlineData("Notes", "<b>Bold</b> idea")]
        [InlineData("ProjectCode", "P-1")]
        [InlineData(Category, "Design")]
        [InlineData("Attachment", "http://intranet.contoso.com/Lists/Projects/Attachments/1/brief.txt")]
        public void FieldValuesAreShownByTheirType(string field, string expected)
        {
            Assert.Equal(expected, helper.GetItemFieldValue(Item(1), field));
        }

        [Fact]
        public void TextIsEncodedAndAnEmptyOrUnknownFieldIsSaid()
        {
            Item(2)["Title"] = "<Web & site>";
            // The assigned Title comes back HTML-encoded; an empty Link gives null, and an unknown
            // field gives an error span instead of throwing.
            Assert.Equal("&lt;Web &amp; site&gt;", helper.GetItemFieldValue(Item(2), "Title"));
            Assert.Null(helper.GetItemFieldValue(Item(2), "Link"));
            Assert.Contains("Row not found: Nope</span>", helper.GetItemFieldValue(Item(2), "Nope"));
        }

        [Fact]
        public void APersonFieldCanHoldAGroup()
        {
            // Values in ID;#name form, with two entries chained for Team; the expected text gives
            // the names comma-separated, whether user or group.
            Item(2)["Team"] = "3;#Carol Clark;#9;#Designers";
            Item(2)["Owner"] = "9;#Designers";
            Assert.Equal("Carol Clark, Designers", helper.GetItemFieldValue(Item(2), "Team"));
            Assert.Equal("Designers", helper.GetItemFieldValue(Item(2), "Owner"));
        }

        [Fact]
        public void AValueHoldingARowTokenIsNotReplacedAgain()
        {
            Item(2)["Title"] = "See [Row.Title]";
            // Runs on another task with a 10-second wait, so a template that kept replacing the
            // token inside its own value fails the test instead of hanging it.
            Task<string> template = Task.Run(() => helper.GetTemplate("[Row.Title]", Item(2)));
            Assert.True(template.Wait(10000), "The template did not end.");
            Assert.StartsWith("See [Row", template.Result);
        }

        [Fact]
        public void DocumentNameAndUrl()
        {
            // A second helper over the Documents list without a category field: Name gives the
            // file name and Name.Url the escaped full URL.
            ListHelper documents = new ListHelper(ListContentType.Template, SPContext.Current.Web.Lists["Documents"], null, "", null, null, null, null, null, null);
            SPListItem plan = documents.List.GetItemById(1);
            Assert.Equal("Project plan.docx", documents.GetItemFieldValue(plan, "Name"));
            Assert.Equal("http://intranet.contoso.com/Shared%20Documents/Project%20plan.docx", documents.GetItemFieldValue(plan, "Name.Url"));
        }

        [Fact]
        public void ConnectionPicksAViewThatTheListHasElseSaysSo()
        {
            // error is passed by ref and stays empty when the view named by Connection exists,
            // which here gives 2 rows.
            string error = "";
            helper.Connection = "Design only";
            Assert.Equal(2, helper.GetDataViewFromList(ref error).Count);
            Assert.Equal("", error);

            // An unknown view with ViewName cleared gives 5 rows, and error holds the message.
            helper.Connection = "Nope";
            helper.ViewName = null;
            Assert.Equal(5, helper.GetDataViewFromList(ref error).Count);
            Assert.Equal("ViewName received from web part conenction does not exist!<br>", error);
        }
    }
}
