/*
 * Renders a SharePoint list as a jQuery UI tab set. Render opens a wrapper div named by ClientID,
 * and CreateTabs fills it with a ul of tab links followed by one panel div per group. A script
 * then calls tabs() on that wrapper. CreateTabs walks the data view rows in order and starts a new
 * tab each time the group value differs from the previous visible row, so the tab order follows
 * the view's sort. Each link's href "#ClientID_index" has to match the id of the panel written for
 * the same index. The helper built in the constructor supplies the data view, the field values and
 * the filled templates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;

namespace CyvaLix.Web.UI.WebControls.Lists
{
    /// <summary>
    /// Shows the list's items as jQuery UI tabs: one tab per group of GroupField, in the data
    /// view's order, each panel holding that group's items.
    /// </summary>
    public class Tabs : WebControl, INamingContainer
    {
        /// <summary>
        /// Built once in the constructor. It is the only source of rows, field values, templates
        /// and the table mode.
        /// </summary>
        ListHelper helper;

        /// <summary>
        /// When true, only the first tab's panel gets item content; every later panel is written as
        /// an empty div.
        /// </summary>
        public bool UseAjax { get; set; }
        /// <summary>
        /// Zero means no limit. Otherwise each tab keeps at most this many items, because the count
        /// restarts with every new group. With a limit of 2, a group of 3 items shows its first 2.
        /// </summary>
        public int LimitItemCount { get; set; }
        /// <summary>
        /// When true, consecutive values such as "Sales" and "sales" stay in one tab, and that
        /// tab's title comes from the first of those items.
        /// </summary>
        public bool NonCaseSensitiveGroups { get; set; }

        /// <summary>
        /// Written as is at the top of every panel, after the table tag when in table mode.
        /// </summary>
        public string ContentBeginCode { get; set; }
        public string ContentEndCode { get; set; }

        public string GroupTemplate { get; set; }
        public string ContentField { get; set; }
        public string GroupBackgroundColor { get; set; }

        public int TitleFontSize { get; set; }
        public bool TitleBold { get; set; }

        public Tabs(ListContentType contentType, SPList list, string viewName, string contentTemplate, string groupField,
                        string groupSortingField, string groupSortingFieldDirection, string contentSortingField, string contentSortingFieldDirection, string connection)
        {
            helper = new ListHelper(contentType, list, viewName, contentTemplate, groupField, groupSortingField, groupSortingFieldDirection, contentSortingField, contentSortingFieldDirection, connection);
        }

        /// <summary>
        /// CreateTabs has to run before base.Render, because the error or no-list controls it adds
        /// only render there, inside the wrapper and after the tab markup.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            writer.WriteLine("<div id=\"" + this.ClientID + "\">");

            CreateTabs(writer);

            base.Render(writer);

            writer.WriteLine("</div>");
            // Runs once the document is ready and turns the ul and panel divs above into tabs. It
            // needs the wrapper id to be the same as the one written at the top.
            writer.WriteLine("<script type=\"text/javascript\">AltjQuery(document).ready(function () { AltjQuery(\"#" + this.ClientID + "\").tabs(); });</script>");
        }

        /// <summary>
        /// The tab title, written the way Accordion writes a group heading.
        /// </summary>
        protected string CreateTabTitle(int index, SPListItem item)
        {
            // The item is the first visible item of its group. The index becomes the href suffix
            // that points at the panel with the same index.
            string groupFieldValue;
            if (string.IsNullOrEmpty(GroupTemplate) || GroupTemplate == "[WebPart.Group]")
            {
                groupFieldValue = helper.GetItemFieldValue(item, helper.GroupField);
            }
            else
            {
                groupFieldValue = helper.GetTemplate(GroupTemplate, item);
            }

            if (TitleBold)
            {
                groupFieldValue = "<b>" + groupFieldValue + "</b>";
            }
            // Runs after the bold wrapping, so the b tags are untouched. A null value stays null
            // here and leaves the link text empty.
            if (!string.IsNullOrEmpty(groupFieldValue))
            {
                groupFieldValue = groupFieldValue.Replace("'", "&#39;");
            }

            string style = "font-size: " + TitleFontSize + "px;";
            if (!string.IsNullOrEmpty(GroupBackgroundColor))
            {
                // A '#' is added only when the value has none, so "ff0000" becomes "#ff0000" and
                // "#ff0000" is left as it is.
                style += " background-color: " + (GroupBackgroundColor.IndexOf('#') == -1 ? "#" : "") + GroupBackgroundColor + ";";
            }

            return "<li><a style=\"" + style + "\" href=\"#" + this.ClientID + "_" + index + "\">" + groupFieldValue + "</a></li>";
        }

        protected void CreateTabs(HtmlTextWriter writer)
        {
            string errorMessage = "";
            // The helper can report an error and still return a view. The message is added as a
            // child control and shows through base.Render.
            DataView dataView = helper.GetDataViewFromList(ref errorMessage);

            if (!string.IsNullOrEmpty(errorMessage))
            {
                this.Controls.Add(new LiteralControl(errorMessage));
            }

            if (dataView == null)
            {
                // With no view, no ul or panels are written, only the helper's message.
                helper.CreateNoListFound(this.Controls);
                return;
            }

            try
            {
                // Text is built into lists first and written only after the loop. An exception
                // thrown while reading rows therefore writes no tab markup, only the catch's
                // message.
                StringComparison comparison = NonCaseSensitiveGroups ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                List<string> titles = new List<string>();
                List<StringBuilder> panels = new List<StringBuilder>();
                string lastGroup = null;
                int itemCount = 0;

                foreach (DataRowView row in dataView)
                {
                    SPListItem item = helper.List.GetItemById((int)row["id"]);

                    // With no current user the check is skipped and every row shows. Rows the user
                    // cannot view are skipped before grouping, so they open no tab and count
                    // toward no limit.
                    if (SPContext.Current.Web.CurrentUser == null || item.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser, SPBasePermissions.ViewListItems))
                    {
                        string currentGroup = helper.GetItemFieldValue(item, helper.GroupField);
                        // Empty and missing values both become null and so fall into one group.
                        if (string.IsNullOrEmpty(currentGroup))
                        {
                            currentGroup = null;
                        }

                        // The Count check lets the first visible row open a tab even when its
                        // group is null, which equals the initial lastGroup. Rows with groups A,
                        // A, B, A give three tabs: A, B, A.
                        if (panels.Count == 0 || !string.Equals(currentGroup, lastGroup, comparison))
                        {
                            itemCount = 0;
                            titles.Add(CreateTabTitle(panels.Count, item));
                            panels.Add(new StringBuilder());
                            lastGroup = currentGroup;
                        }
                        // The item is counted even when the limit or UseAjax keeps it out of the
                        // panel.
                        itemCount++;

                        if ((LimitItemCount == 0 || itemCount <= LimitItemCount) && (!UseAjax || panels.Count == 1))
                        {
                            string itemContent;
                            if (string.IsNullOrEmpty(helper.ContentTemplate))
                            {
                                itemContent = helper.GetItemFieldValue(item, ContentField);
                            }
                            else
                            {
                                itemContent = helper.GetTemplate(helper.ContentTemplate, item);
                            }
                            // In table mode each panel is wrapped in a table tag, so the content
                            // goes in raw; otherwise each item gets its own p.
                            panels[panels.Count - 1].AppendLine(helper.InBrokenTableMode() ? itemContent : "<p>" + itemContent + "</p>");
                        }
                    }
                }

                // All titles are written before any panel, as one list of links followed by the
                // panel divs in index order.
                writer.WriteLine("<ul>");
                titles.ForEach(writer.WriteLine);
                writer.WriteLine("</ul>");

                for (int index = 0; index < panels.Count; index++)
                {
                    writer.WriteLine("<div id=\"" + this.ClientID + "_" + index + "\">");
                    if (helper.InBrokenTableMode())
                    {
                        writer.WriteLine("<table>");
                    }
                    if (!string.IsNullOrEmpty(this.ContentBeginCode))
                    {
                        writer.WriteLine(ContentBeginCode);
                    }
                    writer.Write(panels[index].ToString());
                    if (!string.IsNullOrEmpty(this.ContentEndCode))
                    {
                        writer.WriteLine(ContentEndCode);
                    }
                    if (helper.InBrokenTableMode())
                    {
                        writer.WriteLine("</table>");
                    }
                    writer.WriteLine("</div>");
                }
            }
            catch (Exception ex)
            {
                // Any exception from building or writing the tabs ends here. If it happens while
                // panels are being written, the markup already written stays in the output.
                writer.WriteLine("Invalid Grouping Field!");
                writer.WriteLine(ex.Message);
            }
        }
    }
}
