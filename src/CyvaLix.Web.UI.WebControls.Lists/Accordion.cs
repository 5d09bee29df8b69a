/*
 * Renders the items of a SharePoint list as an HTML accordion: a nested unordered list where each
 * group heading is a link that calls a client-side script function with the control's ClientID and
 * group index, and the group's items sit in a nested list below it. Render writes an inline style
 * block and a wrapping div, then CreateList fetches a DataView through ListHelper and walks its
 * rows. Each change of group value closes the open group with CreateListMasterEnd and opens the
 * next with CreateListMasterBegin, so every Begin is paired with one End. Items the current user
 * cannot view are skipped. The helper is built once in the constructor from its arguments, so
 * later changes to List, ViewName or the field properties reach this class but not the helper.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Text;

namespace CyvaLix.Web.UI.WebControls.Lists
{
    public class Accordion : WebControl, INamingContainer
    {
        /// <summary>
        /// Does the data work: fetches the DataView, reads field values, expands templates and
        /// reports broken-table mode. It holds only the values passed to the constructor.
        /// </summary>
        ListHelper helper;

        public bool UseAjax { get; set; }
        public bool DisplayItemCount { get; set; }
        /// <summary>
        /// Zero means no limit. Otherwise it is the most items written per group: with 3, the
        /// fourth and later rows of a group are counted but not written.
        /// </summary>
        public int LimitItemCount { get; set; }

        /// <summary>
        /// Raw markup written at the start of each group's content, after the optional opening
        /// table tag. ContentEndCode is written at the end of each group, before the closing table
        /// tag.
        /// </summary>
        public string ContentBeginCode { get; set; }
        public string ContentEndCode { get; set; }


        /// <summary>
        /// ContentField holds a field id in Guid string form, and new Guid throws on any other
        /// format. Returns null when no list or field id is set, or when the lookup yields null.
        /// </summary>
        protected string ContentFieldInternalName
        {
            get
            {
                if (List != null && !string.IsNullOrEmpty(ContentField))
                {
                    if (List.Fields[new Guid(ContentField)] != null)
                    {
                        return List.Fields[new Guid(ContentField)].InternalName;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Resolves ContentSortingField the same way, from a Guid string to the field's internal
        /// name, or null.
        /// </summary>
        protected string ContentSortingFieldInternalName
        {
            get
            {
                if (List != null && !string.IsNullOrEmpty(ContentSortingField))
                {
                    if (List.Fields[new Guid(ContentSortingField)] != null)
                    {
                        return List.Fields[new Guid(ContentSortingField)].InternalName;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// The internal name is used as the DataView column for the first row's group and in the
        /// item-count RowFilter, so it must match a column of the view.
        /// </summary>
        protected string GroupFieldInternalName
        {
            get
            {
                if (List != null && !string.IsNullOrEmpty(GroupField))
                {
                    if (List.Fields[new Guid(GroupField)] != null)
                    {
                        return List.Fields[new Guid(GroupField)].InternalName;
                    }
                }
                return null;
            }
        }
        public SPList List { get; set; }

        public string ViewName { get; set; }

        public string GroupField { get; set; }
        /// <summary>
        /// Empty, or the literal "[WebPart.Group]", means the heading shows the raw group field
        /// value. Any other value is expanded by the helper against the group's first item.
        /// </summary>
        public string GroupTemplate { get; set; }
        public string GroupSortingField { get; set; }

        public string ContentField { get; set; }
        public string ContentTemplate { get; set; }

        /// <summary>
        /// caml
        /// </summary>
        public string GroupSortingFieldDirection { get; set; }
        /// <summary>
        /// caml
        /// </summary>
        public string ContentSortingFieldDirection { get; set; }
        public string ContentSortingField { get; set; }

        public ListContentType ContentType { get; set; }
        /// <summary>
        /// The value 5 writes no padding-left, so the stylesheet's 5px padding applies. Any other
        /// value, including 0, is written inline.
        /// </summary>
        public int GroupTitlePaddingLeft { get; set; }
        /// <summary>
        /// A value without '#' gets one added: "c8e0ff" becomes "background-color: #c8e0ff".
        /// </summary>
        public string GroupBackgroundColor { get; set; }

        public string CssStyles { get; set; }
        public bool HideBorders { get; set; }
        /// <summary>
        /// When set, each non-empty item is written bare, and every item after the first in its
        /// group gets a leading ", ".
        /// </summary>
        public bool CommaSeparated { get; set; }
        /// <summary>
        /// Chooses the script function that headings call: SwitchIndependent when set, otherwise
        /// AccordionListCheck.
        /// </summary>
        public bool SwitchIndependent { get; set; }

        public int TitleFontSize { get; set; }
        public bool TitleBold { get; set; }

        /// <summary>
        /// Stores the settings on this control and builds the helper from the same arguments. The
        /// connection argument goes only to the helper.
        /// </summary>
        public Accordion(ListContentType contentType, SPList list, string viewName, string contentTemplate, string groupField,
                        string groupSortingField, string groupSortingFieldDirection, string contentSortingField, string contentSortingFieldDirection, string connection)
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

            helper = new ListHelper(contentType, list, viewName, contentTemplate, groupField, groupSortingField,groupSortingFieldDirection, contentSortingField, contentSortingFieldDirection, connection);
        }


        /// called when web part is redrawn
        protected override void Render(HtmlTextWriter writer)
        {
            // The style block is written on every render, before the wrapper div.
            writer.WriteLine(GenerateCSSforSP2013());

            writer.WriteLine("<div id=\"" + this.ClientID + "\">");

            // Child controls added by CreateList, such as the error literal or the no-list
            // message, are rendered by base.Render below. They therefore appear after the list
            // markup, still inside the div.
            CreateList(writer);

            base.Render(writer);

            writer.WriteLine("</div>");
        }

        protected void CreateListMasterBegin(int index,string groupName, SPListItem item,DataView view , HtmlTextWriter writer)
        {
            string groupFieldValue;
            // The heading comes from the first item of the group: the item passed in is the row
            // that started it.
            if (string.IsNullOrEmpty(GroupTemplate) || GroupTemplate == "[WebPart.Group]")
            {
                groupFieldValue = helper.GetItemFieldValue(item, GroupField);
            }
            else
            {
                groupFieldValue = helper.GetTemplate(GroupTemplate, item);
            }
            

            

            // Bold is applied before the count is appended, so the "(n)" stays outside the bold
            // tags.
            if (TitleBold)
            {
                groupFieldValue = "<b>" + groupFieldValue + "</b>";
            }
            if (DisplayItemCount)
            {
                // Filters the view to this group just to count its rows. Quotes are doubled, so
                // "O'Neil" gives "Field = 'O''Neil'", and a null group gives "Field = ''". The
                // count covers every row in the group, including rows the user cannot see or rows
                // past LimitItemCount. The filter is cleared afterwards so the view shows all rows
                // again.
                view.RowFilter = GroupFieldInternalName + " = '" + (groupName ?? "").Replace("'", "''") + "'";
                groupFieldValue = groupFieldValue + " (" + view.Count + ")";
                view.RowFilter = null;
            }

            if (!string.IsNullOrEmpty(groupFieldValue))
            {
                // Runs after bold and count are added, so apostrophes anywhere in the heading text
                // are written as &#39;.
                groupFieldValue = groupFieldValue.Replace("'", "&#39;");
            }
                

            //list text
            //item1
            writer.WriteLine("<li id=\"" + this.ClientID + "_group" + index + "\" style=\"\">");
            
            //item1 text
            string style = "";
            // The font size is always written, so a TitleFontSize of 0 gives "font-size: 0px;".
            style += "font-size: " + TitleFontSize + "px;";
            if (HideBorders)
            {
                style += " border-width: 0px !important;";
            }
            if (!string.IsNullOrEmpty(GroupBackgroundColor))
            {
                if (GroupBackgroundColor.IndexOf('#') == -1)
                {
                    style += " background-color: #" + GroupBackgroundColor + ";";
                }
                else
                {
                    style += " background-color: " + GroupBackgroundColor + ";";
                }
                
            }
            if (GroupTitlePaddingLeft != 5)
            {
                style += " padding-left: " + GroupTitlePaddingLeft + "px;";
            }
            

            // The index passed to the script matches the ids ClientID_group{index},
            // ClientID_UL{index} and ClientID_{index} written for this group.
            if (SwitchIndependent)
            {
                writer.WriteLine("<a style=\"" + style + "\" href=\"javascript:SwitchIndependent('"+this.ClientID+"'," + index + ")\">" + groupFieldValue + "</a>");
            }
            else
            {
                writer.WriteLine("<a style=\"" + style + "\" href=\"javascript:AccordionListCheck('"+this.ClientID+"'," + index + ")\">" + groupFieldValue + "</a>");
            }

            
            //item1 list content

            string ulstyle = "";
            if (HideBorders)
            {
                ulstyle += "border-width: 0px !important;";
            }

            //list content text
            string cssTextColour = "";
            if (!string.IsNullOrEmpty(CssStyles))
            {
                cssTextColour += CssStyles;
            }


            writer.WriteLine("<ul style=\"" + ulstyle + "\" id=\"" + this.ClientID + "_UL" + index + "\">");
            // The span left open here is closed by CreateListMasterEnd, which writes the matching
            // closing tags.
            writer.WriteLine("<li style=\"" + cssTextColour + "\"><span class=\"AccordionListContent\" id=\"" + this.ClientID + "_" + index + "\"><p></p>");

            //insert optional startcode demanded by the handler
            if (helper.InBrokenTableMode())
            {
                // In broken-table mode the group's content is wrapped in a table so the helper's
                // item markup is placed inside it.
                writer.WriteLine("<table>"); 
            }
            if (!string.IsNullOrEmpty(this.ContentBeginCode))
            {
                writer.WriteLine(ContentBeginCode);
            }

        }

        /// <summary>
        /// Closes what CreateListMasterBegin opened, in reverse order: end code, table, span and
        /// item, nested list, group item.
        /// </summary>
        protected void CreateListMasterEnd( HtmlTextWriter writer)
        {
            //insert optional endcode demanded by the handler
            if (!string.IsNullOrEmpty(this.ContentEndCode))
            {
                writer.WriteLine(ContentEndCode);
            }
            if (helper.InBrokenTableMode())
            {
                writer.WriteLine("</table>");
            }

            //end list text
            //item2
            writer.WriteLine("<p></p></span></li>");
            writer.WriteLine("</ul>");
            writer.WriteLine("</li>");

        }

        protected void CreateList(HtmlTextWriter writer)
        {
            string errorMessage = "";
            // The helper reports problems through errorMessage. The message is added as a child
            // control, so it can appear even when a view is returned.
            DataView dataView = helper.GetDataViewFromList(ref errorMessage);

            if (!string.IsNullOrEmpty(errorMessage))
            {
                this.Controls.Add(new LiteralControl(errorMessage));
            }

            // Without a view the helper adds its own message, and no list markup is written at
            // all.
            if (dataView == null)
            {
                helper.CreateNoListFound(this.Controls);
                return;
            }

            //item1
            writer.WriteLine("<ul id=\"AccordionList\" class=\"AccordionList\">");

            try
            {

                if (dataView.Count > 0)
                {
                    int groupIndex = 0;
                    // The first row's group is read from the view's column and normalized to null
                    // when empty, so it compares equal to a missing value from GetItemFieldValue.
                    String lastGroup = dataView[0][GroupFieldInternalName].ToString();
                    if (string.IsNullOrEmpty(lastGroup))
                    {
                        lastGroup = null;
                    }

                    int itemCount = 0;
                    // The first group is opened from row 0 before the loop. The loop then visits
                    // row 0 again, and it joins this group as long as both sources give the same
                    // value. Only runs of equal values share a heading: sequence A, B, A gives
                    // three groups.
                    CreateListMasterBegin(groupIndex, lastGroup, List.GetItemById((int)dataView[0]["id"]), dataView, writer);

                    foreach (DataRowView row in dataView)
                    {
                        // Counts every row, visible or not, and resets to 1 on a group change.
                        // Hidden rows therefore count toward LimitItemCount.
                        itemCount++;

                        SPListItem item = List.GetItemById((int)row["id"]);

                        // With no current user, as for anonymous access, every item is shown.
                        if (SPContext.Current.Web.CurrentUser == null || item.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser, SPBasePermissions.ViewListItems))
                        {
                            string currentGroup = helper.GetItemFieldValue(item, GroupField);
                            if (string.IsNullOrEmpty(currentGroup))
                            {
                                currentGroup = null;
                            }

                            // String inequality compares values, and two nulls are equal, so
                            // empty-group rows stay together.
                            if (currentGroup != lastGroup)
                            {
                                itemCount = 1;
                                CreateListMasterEnd(writer);
                                groupIndex++;
                                CreateListMasterBegin(groupIndex, currentGroup, item, dataView, writer);
                                lastGroup = currentGroup;
                            }

                            if (LimitItemCount == 0 || itemCount <= LimitItemCount)
                            {
                                // With UseAjax only group 0 gets its items written. Later groups
                                // get a heading and an empty content container.
                                string itemContent;
                                if (string.IsNullOrEmpty(ContentTemplate))
                                {
                                    itemContent = helper.GetItemFieldValue(item, ContentField);
                                }
                                else
                                {
                                    itemContent = helper.GetTemplate(ContentTemplate, item);
                                }

                                //write item only if ajax =0 and =first group

                                if (!UseAjax || (UseAjax && groupIndex == 0))
                                {

                                    if (CommaSeparated && !string.IsNullOrEmpty(itemContent))
                                    {
                                        // Items A, B and C in one group are written as "A", ", B"
                                        // and ", C", each on its own line.
                                        if (itemCount > 1)
                                        {
                                            itemContent = ", " + itemContent;
                                        }
                                        writer.WriteLine(itemContent);
                                    }
                                    else
                                    {
                                        //item section
                                        if (helper.InBrokenTableMode())
                                        {
                                            // In broken-table mode content is written bare, since
                                            // it sits inside the table opened in
                                            // CreateListMasterBegin.
                                            writer.WriteLine(itemContent);
                                        }
                                        else
                                        {
                                            writer.WriteLine("<p class=\"AccordionListP\">" + itemContent + "</p>");
                                        }
                                    }
                                }

                            }
                        }

                    }
                    // Closes the last group. Every group opened in the loop was closed before the
                    // next one opened.
                    CreateListMasterEnd(writer);
                }
            }
            catch (Exception ex)
            {
                // Any exception during the walk, such as a missing group column, writes this text
                // and the message. The outer list is still closed below.
                writer.WriteLine("Invalid Grouping Field!");
                writer.WriteLine(ex.Message);
            }

            //end list table
            //item3
            writer.WriteLine("</ul>");
        }

        /// <summary>
        /// The ReplaceColor markers stay ordinary CSS comments in this inline block, so the browser
        /// uses the literal colors. The second-level rules restyle links in the content area as
        /// inline hyperlinks, undoing the block heading style.
        /// </summary>
        protected string GenerateCSSforSP2013()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("<style type=\"text/css\">");
            sb.AppendLine(".AccordionListP { padding: 0px;margin-left: 0px;    margin-right: 0px;    margin-top: 8px;    margin-bottom: 8px;}");
            sb.AppendLine(".AccordionListContent {    /* [ReplaceColor(themeColor:\"Dark1\")] */ color: #000000;}");
            sb.AppendLine(".AccordionListContent table {    border-collapse: collapse;}");
            sb.AppendLine(".AccordionListContent table, td, th {    cellspacing: 0px;    cellpadding: 0px;    border: 0px;}");
            sb.AppendLine(".AccordionList {    list-style-type:none;    margin: 0;    padding-top: 0px;    padding-left: 0px;    padding-bottom: 0px;    padding-right: 12px;}");
            sb.AppendLine(".AccordionList ul {    list-style-type:none;    margin: 0;    padding: 0;    width: 100%;}");
            sb.AppendLine(".AccordionList a {    display: block;    text-decoration: none;}");
            sb.AppendLine(".AccordionList li {    margin-top: 1px;}");
            sb.AppendLine(".AccordionList li a {\t/* [ReplaceColor(themeColor:\"Light2\")] */ background: #c8e0ff;\tpadding: 5px !important; border-width: 1px;\tborder-style: solid;\t/* [ReplaceColor(themeColor:\"Light2-Lightest\")] */ border-color: #D7D7D7;\t/* [ReplaceColor(themeColor:\"Dark2\")] */ color: #000000 !important;\twidth: 100%;}");
            sb.AppendLine(".AccordionList li a:hover {\ttext-decoration: none;\tborder: 1px solid #999999;}");
            sb.AppendLine(".AccordionList li ul {    border-width: 1px;       /* [ReplaceColor(themeColor:\"Light2-Lightest\")] */ border-color: #D7D7D7;    border-style: solid;\t/* [ReplaceColor(themeColor:\"Light1\")] */ background-color: #FFFFFF;\tpadding-right: 5px !important;\tpadding-left: 5px !important;\tpadding-top: 0px;\tpadding-bottom: 0px;}");
            sb.AppendLine(".AccordionList li ul li a {    display: inline;    padding: 0px;    background-color: transparent;    border-width: 0px;    /* [ReplaceColor(themeColor:\"Hyperlink\")] */ color: #0072BC !important;}");
            sb.AppendLine(".AccordionList li ul li a:hover {    display: inline;    background-color: transparent;    text-decoration: underline !important;    /* [ReplaceColor(themeColor:\"Dark1\")] */ color: #003759 !important;}");
            sb.AppendLine("</style>");

            return sb.ToString();

        }
    }
}
