/*
 * Checks the tabs parts on the host's page: one tab and one panel per group, joining groups that
 * differ only in case, per-panel limits and styling, an empty list name and an expired trial. It
 * also counts the jQuery script includes that the appSettings switches produce. Tests edit the
 * example page with Host.Set or a direct XDocument change, and the farm where needed, then read
 * the page as one user.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The TabsList tabs on the host's page.</summary>
    public class TabsListTests
    {
        private const string Alice = "user=contoso%5Calice";

        [Fact]
        public void OneTabAndOnePanelPerGroup()
        {
            using (Host host = new Host())
            {
                string tabs = Host.Part(host.Get(Alice), "TabsList1");
                // Tabs follow group names in order, and each href names the panel div with the
                // same index.
                Assert.Contains("<li><a style=\"font-size: 11px;\" href=\"#TabsList1_Tabs_0\">Build</a></li>\n<li><a style=\"font-size: 11px;\" href=\"#TabsList1_Tabs_1\">Design</a></li>\n<li><a style=\"font-size: 11px;\" href=\"#TabsList1_Tabs_2\">Test</a></li>\n</ul>", tabs);
                Assert.Contains("<div id=\"TabsList1_Tabs_1\">\n<p>Logo</p>\n<p>Website</p>\n</div>", tabs);
                Assert.Contains("AltjQuery(\"#TabsList1_Tabs\").tabs();", tabs);
            }
        }

        [Fact]
        public void NonCaseSensitiveGroupsJoinAndItemsAreLimited()
        {
            // The farm edit sets one item's Category to lower-case design, so the plain part shows
            // 4 tabs with Design and design apart, while this part joins them into 3.
            System.Action<XDocument> page = Host.Set("TabsList2", "NonCaseSensitiveGroups", "True");
            // One item per panel, a tab text template, a bold title and a background color; the
            // expected style has # added to the color, and the fourth tab, index 3, holds one
            // item.
            page += Host.Set("TabsList3", "LimitItemCount", "1", "GroupTemplate", "[Row.Category] tab", "TitleBold", "True", "GroupBackgroundColor", "ffcc00");
            using (Host host = new Host(page, farm: farm => farm.Descendants("item").First(i => (string)i.Attribute("Title") == "Website").SetAttributeValue("Category", "design")))
            {
                string html = host.Get(Alice);
                Assert.Equal(4, Regex.Matches(Host.Part(html, "TabsList1"), "href=\"#TabsList1_Tabs_").Count);
                Assert.Equal(3, Regex.Matches(Host.Part(html, "TabsList2"), "href=\"#TabsList2_Tabs_").Count);
                string limited = Host.Part(html, "TabsList3");
                Assert.Contains("<a style=\"font-size: 11px; background-color: #ffcc00;\" href=\"#TabsList3_Tabs_0\"><b>Build tab</b></a>", limited);
                Assert.Contains("<div id=\"TabsList3_Tabs_3\">\n<p>Tests</p>\n</div>", limited);
            }
        }

        /// <summary>
        /// Counts the script tags that point at WebResource.axd.
        /// </summary>
        private static int JQueryIncludes(Host host)
        {
            string html = host.Get(Alice);
            return Regex.Matches(html, "<script src=\"/WebResource.axd").Count;
        }

        [Fact]
        public void JQuerySwitches()
        {
            // Keeps only the TabsList1 part, so no other part's scripts are counted.
            System.Action<XDocument> tabsOnly = page => page.Root.Elements("part").Where(p => (string)p.Attribute("id") != "TabsList1").Remove();
            // With the defaults there are 2 includes; the UseExistingJQuery setting alone gives 1,
            // and adding TabsOverrideJQuery gives 2 again.
            using (Host host = new Host(tabsOnly))
                Assert.Equal(2, JQueryIncludes(host));
            using (Host host = new Host(tabsOnly, new Dictionary<string, string> { { "GALVEVIK.UseExistingJQuery", "1" } }))
                Assert.Equal(1, JQueryIncludes(host));
            using (Host host = new Host(tabsOnly, new Dictionary<string, string> { { "GALVEVIK.UseExistingJQuery", "1" }, { "GALVEVIK.TabsOverrideJQuery", "1" } }))
                Assert.Equal(2, JQueryIncludes(host));
        }

        [Fact]
        public void AnEmptyListNameShowsNoList()
        {
            // Both parts get an empty ListName in one combined edit and render no list container.
            using (Host host = new Host(Host.Set("TabsList1", "ListName", "") + Host.Set("MeltaBex1", "ListName", "")))
            {
                string html = host.Get(Alice);
                Assert.DoesNotContain("TabsList1_Tabs", Host.Part(html, "TabsList1"));
                Assert.DoesNotContain("class=\"AccordionList\"", Host.Part(html, "MeltaBex1"));
            }
        }

        [Fact]
        public void TrialExpired()
        {
            // An install date long past gives the 30-day expiry message.
            using (Host host = new Host(Host.Set("TabsList1", "InstallDate", "01/01/2020 00:00:00")))
            {
                Assert.Contains("<h2 class=\"WebPartTitle\">Projects</h2><br />30 day Evaluation period has expired!", Host.Part(host.Get(Alice), "TabsList1"));
            }
        }
    }
}
