/*
 * Runs the page host with its example page and checks the accordion parts' HTML. The checks cover
 * grouping by a list field, item counts and limits, trial and licence key messages and read
 * permission. They also cover an appSettings override of the grouping field and a view picked
 * through a connection filter. Each test starts its own Host, some with page edits from Host.Set
 * or extra appSettings, and requests the page as a user named in the query string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The MeltaBex accordion on the host's page.</summary>
    public class MeltaBexTests
    {
        /// <summary>
        /// %5C is the encoded backslash between domain and user name.
        /// </summary>
        private const string Alice = "user=contoso%5Calice";

        /// <summary>
        /// Invariant-culture text for now minus the given days, to be written into InstallDate: 31
        /// is just past 30 days, and 61 just past 60.
        /// </summary>
        private static string DaysAgo(int days)
        {
            return DateTime.Now.AddDays(-days).ToString(CultureInfo.InvariantCulture);
        }

        [Fact]
        public void GroupsTheListsItemsUnderTheListsTitle()
        {
            using (Host host = new Host())
            {
                string page = host.Get(Alice);
                Assert.Contains("<div class=\"WebPart\" id=\"MeltaBex1\"><h2 class=\"WebPartTitle\">Projects</h2>", page);
                // Each group link passes the accordion's ID and the group index, and the group's
                // list gets an ID built from both.
                Assert.Contains("href=\"javascript:AccordionListCheck('MeltaBex1_Acc',1)\">Design</a>\n<ul style=\"\" id=\"MeltaBex1_Acc_UL1\">", page);
                Assert.Contains("<p class=\"AccordionListP\">Logo (Alice Archer)</p>\n<p class=\"AccordionListP\">Website (Carol Clark)</p>", page);
                Assert.Contains("initAccordionList(\"MeltaBex1\",\"0\",false, \"0\", false);", page);
                // The trial starts with the first render and lasts across requests.
                Assert.Contains("\"InstallDate\">" + DateTime.Now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), System.IO.File.ReadAllText(host.PagePath));
            }
        }

        [Fact]
        public void ItemCountAndItemLimitPerGroup()
        {
            // Counts are shown and at most one item per group is listed; Part restricts the checks
            // to this part.
            using (Host host = new Host(Host.Set("MeltaBex1", "DisplayItemCount", "True", "LimitItemCount", "1")))
            {
                string page = Host.Part(host.Get(Alice), "MeltaBex1");
                Assert.Contains(">Design (2)</a>", page);
                Assert.Contains(">Build (1)</a>", page);
                Assert.Contains("Logo (Alice Archer)", page);
                Assert.DoesNotContain("Website", page);
            }
        }

        [Fact]
        public void TrialAndLicenceKeyMessages()
        {
            // Six accordion parts get different install ages and keys; Set copies the first
            // MeltaBex part for any that the page lacks, and the combined delegates apply all the
            // edits in one host.
            Action<XDocument> parts = Host.Set("MeltaBex1", "InstallDate", DaysAgo(31));
            parts += Host.Set("MeltaBex2", "InstallDate", DaysAgo(45), "LicenseKey", "ExtendEvaluationPeriod30");
            parts += Host.Set("MeltaBex3", "InstallDate", DaysAgo(61), "LicenseKey", "ExtendEvaluationPeriod30");
            parts += Host.Set("MeltaBex4", "LicenseKey", "AEMC-2-1-2");
            parts += Host.Set("MeltaBex5", "LicenseKey", "AEMC-1-1-2-3-22");
            parts += Host.Set("MeltaBex6", "LicenseKey", "AEMC-2-1-2-3-21");
            using (Host host = new Host(parts))
            {
                string page = host.Get(Alice);
                // Without a key, 31 days ends the 30-day trial; with the extension key, items
                // still show at 45 days but not at 61, and the three other keys give a key error
                // or an invalid key.
                Assert.Contains("id=\"MeltaBex1\"><h2 class=\"WebPartTitle\">Projects</h2><br />30 day Evaluation period has expired!", page);
                Assert.Contains("Website (Carol Clark)</p>", Host.Part(page, "MeltaBex2"));
                Assert.Contains("id=\"MeltaBex3\"><h2 class=\"WebPartTitle\">Projects</h2><br />60 day Evaluation period has expired!", page);
                Assert.Contains("id=\"MeltaBex4\"><h2 class=\"WebPartTitle\">Projects</h2><br />License Key Error", page);
                Assert.Contains("id=\"MeltaBex5\"><h2 class=\"WebPartTitle\">Projects</h2><br />Invalid License Key", page);
                Assert.Contains("id=\"MeltaBex6\"><h2 class=\"WebPartTitle\">Projects</h2><br />Invalid License Key", page);
            }
        }

        [Fact]
        public void LicenceKeyFromAppSettingsAndLicenseFile()
        {
            // A key from appSettings also gives the invalid key message, and the saved page file
            // has InstallDate empty.
            using (Host host = new Host(appSettings: new Dictionary<string, string> { { "AEMC", "AEMC-4-1-2-3-22" } }))
            {
                Assert.Contains("<br />Invalid License Key", Host.Part(host.Get(Alice), "MeltaBex1"));
                Assert.Contains("<property name=\"InstallDate\"></property>", System.IO.File.ReadAllText(host.PagePath));
            }
            using (Host host = new Host())
            {
                // The feature folder beside _layouts, in the Windows path form that the part builds.
                System.IO.File.WriteAllText(System.IO.Path.Combine(host.Folder, "\\Features\\VEAAccorionList\\License.txt"), "AEWB-1-50-60-3-12");
                // A key read from the License.txt file gives the same message.
                Assert.Contains("<br />Invalid License Key", Host.Part(host.Get(Alice), "MeltaBex1"));
            }
        }

        [Fact]
        public void ReadersWithoutRightsAreTold()
        {
            using (Host host = new Host())
            {
                // A user without read rights gets the message in both list parts, while a request
                // with no user still shows items.
                string page = host.Get("user=contoso%5Cbob");
                Assert.Contains("id=\"MeltaBex1\"><h2 class=\"WebPartTitle\">Projects</h2>This user does not have the permission to read this content.", page);
                Assert.Contains("id=\"TabsList1\"><h2 class=\"WebPartTitle\">Projects</h2>This user does not have the permission to read this content.", page);
                Assert.Contains("Logo (Alice Archer)", host.Get(""));
            }
        }

        [Fact]
        public void OverrideGroupingFieldByName()
        {
            // The setting names the grouping field: an existing field groups by its values, while
            // an unknown name shows a message and the part falls back to grouping by Design and
            // the other categories.
            using (Host host = new Host(appSettings: new Dictionary<string, string> { { "CW.OverrideGroupingField", "Owner" } }))
                Assert.Contains(">Alice Archer</a>", host.Get(Alice));
            using (Host host = new Host(appSettings: new Dictionary<string, string> { { "CW.OverrideGroupingField", "Nope" } }))
            {
                string page = host.Get(Alice);
                Assert.Contains("Please check field name in override settings! 'Nope' can't be found.", page);
                Assert.Contains(">Design</a>", page);
            }
        }

        [Fact]
        public void ConnectionPicksTheViewElseSaysSo()
        {
            using (Host host = new Host())
            {
                // The filter value picks a view through the connection: the named view leaves only
                // Design, now at index 0, in both parts, and an unknown view puts the error in
                // place of each list.
                string page = host.Get(Alice + "&filter=Design%20only");
                Assert.DoesNotContain(">Build</a>", page);
                Assert.Contains("AccordionListCheck('MeltaBex1_Acc',0)\">Design</a>", page);
                Assert.Contains("<li><a style=\"font-size: 11px;\" href=\"#TabsList1_Tabs_0\">Design</a></li>\n</ul>", page);

                page = host.Get(Alice + "&filter=Nope");
                Assert.Contains("<span id=\"MeltaBex1_Acc\">ViewName received from web part conenction does not exist!<br></span>", page);
                Assert.Contains("<span id=\"TabsList1_Tabs\">ViewName received from web part conenction does not exist!<br></span>", page);
            }
        }
    }
}
