/*
 * Tests switch backup and restore of the parts' settings on through appSettings. They drive the
 * pages through Host, which builds farm and page files and answers requests, and they read the
 * farm file to check the stored records. The first test backs up, then restores into a fresh farm
 * made from the saved one, then restores with a changed domain prefix. The second test checks the
 * message for each bad setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Backup and restore of the parts' settings to a storage list, switched on by appSettings.</summary>
    public class BackupTests
    {
        private const string Alice = "user=contoso%5Calice";
        private const string Category = "f1000000-0000-4000-8000-000000000001";
        private const string Owner = "f1000000-0000-4000-8000-000000000002";

        /// <summary>
        /// Gives the three keys that switch the feature on; each name/value pair in more adds a key
        /// or overrides one, so Settings("restore", "CW.BackupTool.ChangeDomainPrefix", "portal")
        /// adds a fourth key.
        /// </summary>
        private static Dictionary<string, string> Settings(string mode, params string[] more)
        {
            var settings = new Dictionary<string, string> { { "CW.BackupTool", mode }, { "CW.BackupTool.Site", "http://intranet.contoso.com" }, { "CW.BackupTool.List", "Part settings" } };
            for (int i = 0; i < more.Length; i += 2) settings[more[i]] = more[i + 1];
            return settings;
        }

        /// <summary>
        /// Single throws unless the farm holds exactly one list with that title, so a second list
        /// made by the backup would fail the test.
        /// </summary>
        private static IEnumerable<XElement> Records(string farm)
        {
            return XDocument.Load(farm).Descendants("list").Single(l => (string)l.Attribute("title") == "Part settings").Elements("item");
        }

        [Fact]
        public void BackupThenRestoreBringsTheSettingsBack()
        {
            // The two Set results are delegates joined with +, so every Host that gets tabsTitle
            // applies both titles to its page file.
            Action<XDocument> tabsTitle = Host.Set("TabsList1", "Title", "Tabs") + Host.Set("MeltaBex1", "Title", "Projects");
            XElement farm;
            using (Host host = new Host(tabsTitle, Settings("backup")))
            {
                string page = host.Get(Alice + "&AccordionDebug=1");
                Assert.Contains("AppSettings found<br>mode = backup<br>siteName = http://intranet.contoso.com<br>listName = Part settings<br>Create list -> done<br>", page);
                Assert.Contains("Creating new entry<br>", page);
                // The first render fills in GroupTemplate, so the second one rewrites the record; the third does not.
                host.Get(Alice);
                // Taken after the second request, this time shows whether the third one writes the
                // farm file.
                DateTime written = File.GetLastWriteTimeUtc(host.FarmPath);
                Assert.Contains("Entry found, replacing value<br>", host.Get(Alice + "&AccordionDebug=1"));
                Assert.Equal(written, File.GetLastWriteTimeUtc(host.FarmPath));
                // The trace is only for a site collection administrator.
                Assert.DoesNotContain("siteName =", host.Get("AccordionDebug=1"));
                Assert.DoesNotContain("siteName =", host.Get("user=contoso%5Ccarol&AccordionDebug=1"));

                Assert.Equal(new[] { "Projects", "Tabs" }, Records(host.FarmPath).Select(r => (string)r.Attribute("Identification")));
                // Content is a list of fields joined by "¨;---;"; here the first field is the site
                // URL, the third is empty and the fourth is the GroupField value that the restore
                // must bring back.
                Assert.StartsWith("http://intranet.contoso.com¨;---;0b1e5a6e-0000-4000-8000-000000000001¨;---;¨;---;" + Category + "¨;---;", (string)Records(host.FarmPath).First().Attribute("Content"));
                farm = XDocument.Load(host.FarmPath).Root;
            }

            // GroupField is changed to Owner first, so the Category found at 615 and 617 can only
            // come from the restored record; ReplaceWith swaps in the farm saved after the backup.
            using (Host host = new Host(tabsTitle + Host.Set("MeltaBex1", "GroupField", Owner), Settings("restore"), example => example.Root.ReplaceWith(farm)))
            {
                string page = host.Get(Alice + "&AccordionDebug=1");
                Assert.Contains("WP configuration written<br>Session configuration written<br>", page);
                Assert.Contains(">Design</a>", Host.Part(page, "MeltaBex1"));
                Assert.Contains("<property name=\"GroupField\">" + Category + "</property>", File.ReadAllText(host.PagePath));
                Assert.Equal("True", (string)Records(host.FarmPath).First().Attribute("Restored"));
                Assert.Contains("<option selected=\"selected\" value=\"" + Category + "\">Category</option>", host.Get(Alice + "&edit=MeltaBex1"));
            }

            using (Host host = new Host(tabsTitle, Settings("restore", "CW.BackupTool.ChangeDomainPrefix", "portal"), example => example.Root.ReplaceWith(farm)))
            {
                Assert.Contains("ChangeDomainPrefix: intranet =&gt; portal<br>", host.Get(Alice + "&AccordionDebug=1"));
                // The restored SiteName has its first host label, intranet, replaced by the
                // prefix.
                Assert.Contains("<property name=\"SiteName\">http://portal.contoso.com</property>", File.ReadAllText(host.PagePath));
            }
        }

        [Fact]
        public void MissingKeyUnknownModeAndNoRecordAreSaid()
        {
            var noList = Settings("backup");
            noList.Remove("CW.BackupTool.List");
            using (Host host = new Host(appSettings: noList))
                Assert.Contains("<br>Error accessing appSettings keys!<br>", Host.Part(host.Get(Alice), "MeltaBex1"));
            using (Host host = new Host(appSettings: Settings("copy")))
                Assert.Contains("<br>Invalid backup mode, define 'backup' or 'restore'<br>", Host.Part(host.Get(Alice), "MeltaBex1"));
            // A fresh farm holds no records, so a restore finds none for the part.
            using (Host host = new Host(appSettings: Settings("restore")))
                Assert.Contains("<br>No record found for current web part!<br>", Host.Part(host.Get(Alice), "TabsList1"));
        }
    }
}
