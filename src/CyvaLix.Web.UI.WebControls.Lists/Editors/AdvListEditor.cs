/*
 * Builds the tool-pane editor for an AdvWebPart. Its controls are a site URL box, a drop-down of
 * event lists, a drop-down of that list's views, two template boxes and title-URL settings.
 * SyncChanges copies the part's properties into these controls, and ApplyChanges writes them back.
 * Editing the site URL posts back, checks the URL and refills the lists and views, while changing
 * the list refills only the views. Every lookup goes through GetCurrentWeb, which opens sites from
 * the typed URL and keeps them until OnUnload disposes them.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.WebControls;
using System.Web.UI;
using Microsoft.SharePoint;
using CyvaLix.Web.UI.WebControls.Lists.WebParts;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.HtmlControls;

namespace CyvaLix.Web.UI.WebControls.Lists.Editors
{
    public class AdvListEditor : EditorPart
    {
        /// <summary>
        /// The controls are created once as fields so that event handlers, SyncChanges and
        /// ApplyChanges all read and write the same instances.
        /// </summary>
        protected TextBox txtSiteUrl = new TextBox();
        protected DropDownList ddlList = new DropDownList();
        protected DropDownList ddlViews = new DropDownList();
        protected TextBox txtContentTemplate = new TextBox();
        protected TextBox txtDetailsTemplate = new TextBox();
        protected CheckBox cbUseTitleUrl = new CheckBox();
        protected TextBox txtTitleUrl = new TextBox();

        public AdvListEditor()
        { 
            
        }

        /// <summary>
        /// Adds the controls in page order, each after a title literal and before a spacer, so the
        /// order of these calls is the layout of the pane.
        /// </summary>
        protected override void CreateChildControls()
        {

            Controls.Add(new LiteralControl("<span style=\"color: #000000;\">© 2011</span> <a href=\"http://www.vendor.example/\">Vendor</a><br>Version 1.0.0<br>&nbsp;<br>"));

            CreateTitle("", "Site Url", "", "");
            CreateSiteUrlTXT();
            CreateSpacer();
            CreateTitle("", "List Name", "", "");
            CreateListDDL();
            CreateSpacer();
            CreateTitle("", "View Name", "", "");
            CreateViewDDL();
            CreateSpacer();
            // Both template titles show the same field table in their info dialog, and their
            // distinct unique names keep their script functions apart.
            CreateTitle("tContent", "Content Template", "Click i for more infos", GetContentFields());
            CreateContentTXT();
            CreateSpacer();
            CreateTitle("tDetails", "Details Template", "Click i for more infos", GetContentFields());
            CreateDetailsTXT();
            CreateSpacer();
            CreateTitle("", "Use manuel url for Title", "", "");
            CreateUseTitleUrlCB();
            CreateSpacer();
            CreateTitle("", "Title Url", "Use [Row.ItemID] to inject the Item ID.", "");
            CreateTitleUrlTXT();
            CreateSpacer();
            base.CreateChildControls();
        }

        protected void CreateTitleUrlTXT()
        {
            txtTitleUrl.Width = Unit.Parse("250px");
            Controls.Add(txtTitleUrl);
        }

        protected void CreateUseTitleUrlCB()
        {
            
            Controls.Add(cbUseTitleUrl);
        }

        protected void CreateSiteUrlTXT()
        { 
            // AutoPostBack makes an edited URL post back at once, so txtSiteUrl_TextChanged can
            // refill the list and view drop-downs.
            txtSiteUrl.AutoPostBack = true;
            txtSiteUrl.TextChanged += new EventHandler(txtSiteUrl_TextChanged);
            txtSiteUrl.Width = Unit.Parse("250px");
            Controls.Add(txtSiteUrl);
        }

        protected void CreateListDDL()
        {
            LoadLists();
            // Posting back on selection lets ddlList_SelectedIndexChanged reload the views of the
            // newly chosen list.
            ddlList.AutoPostBack = true;
            ddlList.SelectedIndexChanged += new EventHandler(ddlList_SelectedIndexChanged);
            Controls.Add(ddlList);
        }

        protected void CreateViewDDL()
        {
            LoadViews();
            Controls.Add(ddlViews);
        }

        /// <summary>
        /// Fills the list drop-down with only the lists built on the Events template. Each title
        /// serves as both text and value, so ListName stores a title.
        /// </summary>
        protected void LoadLists()
        {
            ddlList.Items.Clear();
            foreach(SPList list in GetCurrentWeb().Lists)
            {
                if (list.BaseTemplate == SPListTemplateType.Events)
                {
                    ddlList.Items.Add(new ListItem(list.Title));
                }
            }
        }

        /// <summary>
        /// Rebuilds the views drop-down. A placeholder with an empty value always comes first, so
        /// an unset ViewName maps to it. The selected list is then looked up by title in the
        /// current web, and every view with a non-empty title is added.
        /// </summary>
        protected void LoadViews()
        {
            ddlViews.Items.Clear();
            ddlViews.Items.Add(new ListItem("No View selected", ""));
            if (!string.IsNullOrEmpty(ddlList.SelectedValue))
            {
                SPList list = GetCurrentWeb().Lists[ddlList.SelectedValue];
                foreach (SPView view in list.Views)
                {
                    if (!string.IsNullOrEmpty(view.Title))
                    {
                        ddlViews.Items.Add(new ListItem(view.Title));
                    }
                }
            }
        }

        protected void CreateContentTXT()
        {
           txtContentTemplate.Width = Unit.Parse("250px");
           txtContentTemplate.TextMode = TextBoxMode.MultiLine;
           txtContentTemplate.Height = Unit.Parse("200px");
           Controls.Add(txtContentTemplate);
        }

        /// <summary>
        /// Builds the HTML shown in the template info dialogs: an explanation of the
        /// [Row.ColumnName] syntax, then a one-column table with the internal name of each field.
        /// </summary>
        protected string GetContentFields()
        {
            string strResult = "To create a template use [Row.ColumnName] to inject the specified column. The Sharepoint view has the following columns registered:<br>&nbsp;<br>";

            SPWeb web = GetCurrentWeb();
            // A web without a list titled "Events" gives no field rows.
            SPList list = web.Lists.TryGetList("Events");
            strResult += "<table cellspacing=\"0\" cellpadding=\"0\" border=\"0\">";
            strResult += "<tr>";
            strResult += "<td>Internal Name</td>";
            strResult += "</tr>";
            if (list != null)
            {
                foreach (SPField field in list.Fields)
                {
                    strResult += "<tr>";
                    strResult += "<td>" + field.InternalName + "</td>";
                    strResult += "</tr>";
                }
            }
            strResult += "</table>";

            return strResult;
        }

        protected void CreateDetailsTXT()
        {
            txtDetailsTemplate.Width = Unit.Parse("250px");
            txtDetailsTemplate.TextMode = TextBoxMode.MultiLine;
            txtDetailsTemplate.Height = Unit.Parse("200px");
            Controls.Add(txtDetailsTemplate);
        }

        /// <summary>
        /// Emits the label literal for one input. When Info is set, a script function named
        /// OpenInfo plus UniqueName opens a modal dialog holding Info, and an (i) link calls it;
        /// for example, UniqueName tContent gives OpenInfotContent. UniqueName is used only when
        /// Info is set.
        /// </summary>
        protected void CreateTitle(string UniqueName, string Title, string Description, string Info)
        {
            string html = "";
            if (!string.IsNullOrEmpty(Info))
            { 
                html += "<script language=\"javascript\">";
                html += "function OpenInfo" + UniqueName + "() {";
                html += "var options = SP.UI.$create_DialogOptions();";
                html += "options.title = \"" + Title + " Info\";";
                html += "options.width = 400;";
                html += "options.height = 600;";

                html += "var Div = document.createElement(\"div\");";
                // Double quotes become single quotes so that Info can sit inside the double-quoted
                // script string.
                html += "Div.innerHTML = \"" + Info.Replace("\"", "'") + "\";";
                html += "options.html = Div;";

                html += "SP.UI.ModalDialog.showModalDialog(options);";
                html += "}";
                html += "</script>";
            }

            html += "<span style=\"color: #000000;\"";
            if (!string.IsNullOrEmpty(Description))
            { 
                // A Description becomes the span's title attribute, shown as a hover tooltip.
                html += " title=\"" + Description + "\"";
            }
            html += ">" + Title;
            if (!string.IsNullOrEmpty(Info))
            {
                html += "<a href=\"javascript:OpenInfo" + UniqueName + "();\"> (i)</a>";
            }
            html += ":</span><br>";

            Controls.Add(new LiteralControl(html));

        }

        protected void CreateSpacer()
        {
            Controls.Add(new LiteralControl("<br>&nbsp;<br>"));
        }

        /// <summary>
        /// Sites opened by GetCurrentWeb, one for each call with a non-empty URL, are held here
        /// until OnUnload disposes them.
        /// </summary>
        private readonly List<SPSite> openedSites = new List<SPSite>();

        /// <summary>
        /// An empty URL falls back to the web of the current request context; otherwise a site is
        /// opened from the typed URL, and disposed when the editor unloads.
        /// </summary>
        protected SPWeb GetCurrentWeb()
        {
            if (!string.IsNullOrEmpty(txtSiteUrl.Text))
            {
                SPSite site = new SPSite(txtSiteUrl.Text);
                openedSites.Add(site);
                return site.OpenWeb();
            }
            else
            {
                return SPContext.Current.Web;
            }
        }

        /// <summary>
        /// Disposes every site opened during this request before the base unload runs.
        /// </summary>
        protected override void OnUnload(EventArgs e)
        {
            foreach (SPSite site in openedSites)
                site.Dispose();
            base.OnUnload(e);
        }

        #region Event Handler

        /// <summary>
        /// Treats the URL as valid if an SPSite can be built from it; an exception or a null site
        /// shows an alert and clears the box. On success, a site opened here is disposed and the
        /// lists and views are reloaded, and that reload opens the site again through
        /// GetCurrentWeb.
        /// </summary>
        protected void txtSiteUrl_TextChanged(object sender, EventArgs e)
        {
            try
            {
                SPSite site = null;
                if (string.IsNullOrEmpty(txtSiteUrl.Text))
                {
                    site = SPContext.Current.Site;
                }
                else
                {
                    site = new SPSite(txtSiteUrl.Text);
                }

                if (site == null)
                {
                    Controls.Add(new LiteralControl("<script language=\"javascript\">alert('Site Url is invalid!');</script>"));
                    txtSiteUrl.Text = "";
                }
                else
                {
                    // The context site belongs to the request, so only a site opened here is
                    // disposed.
                    if (site != SPContext.Current.Site)
                        site.Dispose();
                    LoadLists();
                    LoadViews();
                }
            }
            catch
            {
                Controls.Add(new LiteralControl("<script language=\"javascript\">alert('Site Url is invalid!');</script>"));
                txtSiteUrl.Text = "";
            }
        }

        protected void ddlList_SelectedIndexChanged(object sender, EventArgs e)
        {
            LoadViews();
        }
        #endregion

        #region IEditorPart Members

        /// <summary>
        /// Copies each control's value into the edited part. ListName and ViewName are titles, and
        /// ViewName is empty when the placeholder is selected. The method always reports success.
        /// </summary>
        public override bool ApplyChanges()
        {
            EnsureChildControls();
            if (WebPartToEdit != null)
            {
                AdvWebPart p = (AdvWebPart)WebPartToEdit;

                p.SiteUrl = txtSiteUrl.Text;
                p.ContentTemplate = txtContentTemplate.Text;
                p.DetailsTemplate = txtDetailsTemplate.Text;
                p.ListName = ddlList.SelectedValue;
                p.ViewName = ddlViews.SelectedValue;
                p.UseTitleUrl = cbUseTitleUrl.Checked;
                p.TitleUrl = txtTitleUrl.Text;
                
            }

            return true;
        }

        /// <summary>
        /// Loads the part's values into the controls. The site URL is set and the lists reloaded
        /// from it before the list selection, so that LoadViews reads lists from the saved site.
        /// </summary>
        public override void SyncChanges()
        {
            EnsureChildControls();
            if (WebPartToEdit != null)
            {
                AdvWebPart part = (AdvWebPart)WebPartToEdit;

                cbUseTitleUrl.Checked = part.UseTitleUrl;
                txtTitleUrl.Text = part.TitleUrl;
                
                txtSiteUrl.Text = part.SiteUrl;
                LoadLists();
                txtContentTemplate.Text = part.ContentTemplate;
                txtDetailsTemplate.Text = part.DetailsTemplate;

                // found stays true until the first matching item is selected, so only one item is
                // selected even if titles repeat; for example, items A, B, A with ListName A
                // select the first A and clear the rest.
                bool found = true;
                foreach (ListItem item in ddlList.Items)
                {
                    if (item.Value == part.ListName && found)
                    {
                        item.Selected = true;
                        found = false;
                    }
                    else
                    {
                        item.Selected = false; 
                    }
                }
     
                // Views are reloaded after the list is selected so that they come from the part's
                // saved list.
                LoadViews();
                LoadDDLItem(ddlViews, part.ViewName);
            }

        }

        /// <summary>
        /// Selects every item whose value equals SelectedValue and clears the others; if none
        /// match, no item is marked selected.
        /// </summary>
        protected void LoadDDLItem(DropDownList ddl, string SelectedValue)
        {
            foreach (ListItem item in ddl.Items)
            {
                if (item.Value == SelectedValue)
                {
                    item.Selected = true;
                }
                else
                { 
                    item.Selected =false;
                }
            }
        }

        #endregion
    }
}
