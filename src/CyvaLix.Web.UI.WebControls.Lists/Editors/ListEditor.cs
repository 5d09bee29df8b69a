/*
 * Builds the edit pane for a ListWebPart. It is a column of labeled drop-downs, check boxes and
 * text boxes whose choices cascade from site to list, and from the list to its fields and views.
 * CreateChildControls builds the site drop-down first, and every later loader reads
 * ddlSite.SelectedValue and ddlList.SelectedValue, so the creation order matters. Auto-postback
 * handlers on the site, list, content-type and Ajax controls reload or toggle the controls that
 * depend on them. SyncChanges copies the stored web part settings into the controls, and
 * ApplyChanges writes them back. SharePoint reads run with elevated privileges, and each item is
 * filtered by the real user's effective permissions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using CyvaLix.Web.UI.WebControls.Lists.WebParts;
using System.Collections;

namespace CyvaLix.Web.UI.WebControls.Lists.Editors
{
    /// <summary>
    /// Editor part whose controls exist only after CreateChildControls has run, which is why
    /// ApplyChanges and SyncChanges call EnsureChildControls first.
    /// </summary>
    public class ListEditor : System.Web.UI.WebControls.WebParts.EditorPart
    {

        /// <summary>
        /// The flag decides whether the Use Ajax and non-case-sensitive check boxes are added to
        /// the pane.
        /// </summary>
        public ListEditor(Boolean AjaxOption)
        {
            _AjaxOption = AjaxOption;
        }

        /// <summary>
        /// Leaves _AjaxOption false, so neither Ajax-related check box is added to the pane.
        /// </summary>
        public ListEditor()
        {

        }

        protected Boolean _AjaxOption;
        protected Boolean AjaxOption
        {
            get { return _AjaxOption; }
        }

        /// <summary>
        /// The controls are created with the instance so that handlers, SyncChanges and
        /// ApplyChanges can reach them; the Create methods only configure them and add them to
        /// Controls.
        /// </summary>
        protected CheckBox ckNonCaseSensitive = new CheckBox();
        protected CheckBox ckUseAjax = new CheckBox();
        protected DropDownList ddlSite = new DropDownList();
        protected DropDownList ddlList = new DropDownList();
        protected DropDownList ddlViews = new DropDownList();
        protected DropDownList ddlGroupField = new DropDownList();
        protected DropDownList ddlGroupSortingField = new DropDownList();
        protected DropDownList ddlGroupSortingFieldDirection = new DropDownList();
        protected DropDownList ddlContentSortingField = new DropDownList();
        protected DropDownList ddlContentSortingFieldDirection = new DropDownList();
        protected RadioButtonList rblContentType = new RadioButtonList();
        protected DropDownList ddlContentField = new DropDownList();
        protected TextBox txtContentTemplate = new TextBox();
        protected TextBox txtGroupTemplate = new TextBox();

        /// <summary>
        /// Each loader reads the selection of the controls built before it, so the order site,
        /// list, view, then fields must be kept.
        /// </summary>
        protected override void CreateChildControls()
        {
            this.Controls.Add(new LiteralControl( "<span style=\"color: #000000;\">© 2014</span> CyvaLix, v2.2.1<br>Reload page after changes are made.<br>&nbsp;<br>"));

            if (AjaxOption)
            {
                CreateUseAjax();
                CreateSpacer();
            }

            CreateTitle("Site Name", "");
            CreateSiteDDL();
            CreateSpacer();

            CreateTitle("List Name", "");
            CreateListDDL();
            CreateSpacer();

            CreateTitle("View Name", "");
            CreateViewDDL();
            CreateSpacer();

            CreateTitle("Grouping Field", "");
            CreateGroupFieldDDL();
            CreateSpacer();

            CreateTitle("Group Sorting Field", "");
            CreateGroupSortingField();
            CreateSpacer();

            CreateTitle("Grouping Template", "");
            CreateGroupTemplateTXT();
            CreateSpacer();

            if (AjaxOption)
            {
                CreateNonCaseSensitive();
                CreateSpacer();
            }

            // The description becomes a title attribute, so it shows as a tooltip; its markup is
            // written as entities so it appears as text.
            CreateTitle("Content Type", "Choose a Field from your List as Content or create a Content Template. You can use [Row.Index] or [Row.FieldTitle] in your Template (e.g. '&lt;a href=\"[Row.Link]\"&gt;[Row.0]&lt;/a&gt;').");
            
            // The field drop-down and the template box are both added, and the radio list decides
            // which of the two is visible.
            CreateContentTypeRBL();
            CreateContentFieldDDL();
            CreateContentTXT();
            CreateSpacer();

            CreateTitle("Content Sorting Field", "");
            CreateContentSortingField();
            CreateSpacer();

        }

        protected void CreateNonCaseSensitive()
        {
            ckNonCaseSensitive.Text = "Non case sensitive Groups";
            this.Controls.Add(ckNonCaseSensitive);
        }

        protected void CreateUseAjax()
        {
            // Toggling posts back at once, so ckUseAjax_CheckedChanged can enable or disable the
            // view drop-down.
            ckUseAjax.AutoPostBack = true;
            ckUseAjax.CheckedChanged += new EventHandler(ckUseAjax_CheckedChanged);
            ckUseAjax.Text = "Use Ajax";           
            this.Controls.Add(ckUseAjax);
        }
        
        protected void CreateContentTypeRBL()
        {
            // ApplyChanges casts these values to ListContentType, and SyncChanges maps ListField
            // to item 0, so their order and values must stay in step with that enum.
            rblContentType.Items.Add(new ListItem("Field","0"));
            rblContentType.Items.Add(new ListItem("Template","1"));
            rblContentType.RepeatDirection = RepeatDirection.Horizontal;
            // Field is the default, which matches the template box starting hidden in
            // CreateContentTXT.
            rblContentType.Items[0].Selected = true;
            rblContentType.AutoPostBack = true;
            rblContentType.SelectedIndexChanged += new EventHandler(rblContentType_SelectedIndexChanged);
            this.Controls.Add(rblContentType);
        }

        protected void CreateContentFieldDDL()
        {
            // The fields come from whatever list ddlList has selected at this point, so
            // CreateListDDL must already have run.
            LoadFields(ddlContentField);
            this.Controls.Add(ddlContentField);
        }

        protected void CreateContentTXT()
        {
            txtContentTemplate.Width = Unit.Parse("250px");
            // Hidden until Template is chosen in rblContentType.
            txtContentTemplate.Visible = false;
            txtContentTemplate.TextMode = TextBoxMode.MultiLine;
            txtContentTemplate.Height = Unit.Parse("200px");
            this.Controls.Add(txtContentTemplate);
        }

        protected void CreateGroupTemplateTXT()
        {
            txtGroupTemplate.Width = Unit.Parse("250px");
            txtGroupTemplate.TextMode = TextBoxMode.MultiLine;
            txtGroupTemplate.Height = Unit.Parse("200px");
            this.Controls.Add(txtGroupTemplate);
        }

        protected void CreateGroupFieldDDL()
        {
            this.Controls.Add(ddlGroupField);
            // Loading after Controls.Add makes no difference to the items, because LoadFields
            // clears them first.
            LoadFields(ddlGroupField);
        }
        
        protected void CreateGroupSortingField()
        {
            this.Controls.Add(ddlGroupSortingField);
            this.Controls.Add(ddlGroupSortingFieldDirection);
            // Each field list is paired with an Ascending/Descending list; the field list also
            // gets a leading default entry.
            LoadSortingFields(ddlGroupSortingField);
            LoadSortingDirectionFields(ddlGroupSortingFieldDirection);
        }

        protected void CreateContentSortingField()
        {
            this.Controls.Add(ddlContentSortingField);
            this.Controls.Add(ddlContentSortingFieldDirection);
            LoadSortingFields(ddlContentSortingField);
            LoadSortingDirectionFields(ddlContentSortingFieldDirection);
        }

        protected void LoadSortingFields(DropDownList ddl)
        {
            LoadFields(ddl);
            // The entry is inserted after loading so that it comes first and is selected when
            // nothing else is, and a saved empty sort field selects it again in SyncChanges.
            ddl.Items.Insert(0, new ListItem("Default Sorting", ""));
        }
        
        protected void LoadSortingDirectionFields(DropDownList ddl)
        {
            // Clearing first lets SyncChanges call this again without doubling the two entries.
            ddl.Items.Clear();
            ddl.Items.Add(new ListItem("Ascending", "ASC"));
            ddl.Items.Add(new ListItem("Descending", "DESC"));
        }

        /// <summary>
        /// Fills a drop-down with the fields of the list selected in ddlList, taken from the site
        /// in ddlSite. The text is the field title, the value is the field GUID, and the items are
        /// sorted by title.
        /// </summary>
        protected void LoadFields(DropDownList ddl)
        {
            ddl.Items.Clear();
            // With no list to choose, as on a site without a list the user can view, no field is
            // listed.
            if (String.IsNullOrEmpty(ddlList.SelectedValue))
                return;

            // The code runs with elevated rights, so access is checked separately through
            // CurrentUserCanView against the request's current user.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // Both objects are opened from the stored site URL and disposed when the using
                // block ends.
                using (SPSite site = new SPSite(ddlSite.SelectedValue))
                using (SPWeb web = site.OpenWeb())
                {
                    string ListID = ddlList.SelectedValue;
                    string Title = web.Lists.GetList(new Guid(ListID), false).Title;

                    if (String.IsNullOrEmpty(Title))
                        Title = web.Lists[0].Title;

                    SPList list = web.Lists[new Guid(ListID)];

                    if (list != null && CurrentUserCanView(list))
                    {
                        SortedList SListOfFields = new SortedList();
                        foreach (SPField field in list.Fields)
                        {
                            // The SortedList indexer returns null for a missing key, and Add
                            // throws on a duplicate key. For example, if two fields are both
                            // titled "Title", only the first one met in list.Fields is kept.
                            if (SListOfFields[field.Title] == null)
                                SListOfFields.Add(field.Title, field.Id.ToString());
                        }

                        // Keys enumerate in sorted order, so the drop-down reads alphabetically by
                        // title.
                        foreach (Object ItemKey in SListOfFields.Keys)
                        {
                            string Key = ItemKey.ToString();
                            string Value = SListOfFields[ItemKey].ToString();
                            ddl.Items.Add(new ListItem(Key, Value));
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Rebuilds ddlList from the site currently selected in ddlSite without adding it to
        /// Controls. It is used after the site changes, from CreateSiteDDL, the site handler and
        /// SyncChanges.
        /// </summary>
        protected void RefreshLists()
        {
            ddlList.Items.Clear();

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(ddlSite.SelectedValue))
                using (SPWeb web = site.OpenWeb())
                {
                    foreach (SPList list in web.Lists)
                    {
                        // For lists this requires ViewListItems (see CurrentUserCanView).
                        if (CurrentUserCanView(list))
                        {
                            ddlList.Items.Add(new ListItem(list.Title, list.ID.ToString()));
                        }
                    }
                }
            });           
            
            ddlList.AutoPostBack = true;
            // The handler is detached first, so repeated refreshes attach it only once.
            ddlList.SelectedIndexChanged -= new EventHandler(ddlList_SelectedIndexChanged);
            ddlList.SelectedIndexChanged += new EventHandler(ddlList_SelectedIndexChanged);   
        }

        /// <summary>
        /// Lists every web in the site collection the user can view, then selects the saved site,
        /// or the current web when none is saved, before lists are loaded from it; on a postback
        /// the chosen site stays.
        /// </summary>
        protected void CreateSiteDDL()
        {
            // AllWebs enumerates every web of the site collection that holds the current web.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(SPContext.Current.Web.Url))
                {
                    foreach (SPWeb web in site.AllWebs)
                    {                       
                        if (CurrentUserCanView(web))
                        {
                            // The text is only for display. The value is the full web URL, which
                            // is stored as SiteName and passed to later SPSite constructors.
                            ddlSite.Items.Add(new ListItem(CreateFriendlyName(web.ServerRelativeUrl), web.Url));
                        }
                        // Each SPWeb taken from AllWebs is disposed once it has been checked,
                        // including webs the user cannot view.
                        web.Dispose();
                    }

                    ddlSite.AutoPostBack = true;
                    // The handler is added without being detached first, so this method must run
                    // once per control tree.
                    ddlSite.SelectedIndexChanged += new EventHandler(ddlSite_SelectedIndexChanged);
                    this.Controls.Add(ddlSite);

                    // The cast requires the edited part to be a ListWebPart or a subclass such as
                    // AdvWebPart.
                    ListWebPart webpart = (ListWebPart)base.WebPartToEdit;

                    // On a postback the site chosen in the pane stays selected, so that it matches
                    // the lists that its view state brings back.
                    if (!Page.IsPostBack)
                    if (!String.IsNullOrEmpty(webpart.SiteName))
                    {
                        // If no item matches the saved URL, nothing is selected and the drop-down
                        // falls back to its first item as SelectedValue.
                        foreach (ListItem li in ddlSite.Items)
                        {
                            if (li.Value == webpart.SiteName)
                            {
                                li.Selected = true;
                            }
                            else
                            {
                                li.Selected = false;
                            }
                        }
                    }
                    else
                    {
                        foreach (ListItem li in ddlSite.Items)
                        {
                            // The comparison uses full URLs, the same form stored as item values.
                            SPWeb web = SPContext.Current.Web;
                            if (web.Url == li.Value)
                            {
                                li.Selected = true;
                            }
                            else
                            {
                                li.Selected = false;
                            }
                        }
                    }
                }
            });
            
            // Loads the lists of the site just selected, so later controls read from it.
            RefreshLists();
        }

        /// <summary>
        /// Fills ddlList the same way as RefreshLists and also adds it to the pane.
        /// </summary>
        protected void CreateListDDL()
        {
            // CreateSiteDDL has filled the list already; without this each list shows twice.
            ddlList.Items.Clear();
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(ddlSite.SelectedValue))
                using (SPWeb web = site.OpenWeb())
                {
                    foreach (SPList list in web.Lists)
                    {
                        if (CurrentUserCanView(list))
                        {
                            ddlList.Items.Add(new ListItem(list.Title, list.ID.ToString()));
                        }
                    }
                }
            });             
            
            ddlList.AutoPostBack = true;
            // Detaching first avoids a second handler, since RefreshLists may already have
            // attached one.
            ddlList.SelectedIndexChanged -= new EventHandler(ddlList_SelectedIndexChanged);
            ddlList.SelectedIndexChanged += new EventHandler(ddlList_SelectedIndexChanged);
            this.Controls.Add(ddlList);
        }

        protected void CreateViewDDL()
        {
            LoadViews();
            this.Controls.Add(ddlViews);
        }

        /// <summary>
        /// Rebuilds ddlViews with an empty-valued placeholder followed by the titled views of the
        /// selected list. Each item's value is the view title, so ViewName stores a title, not an
        /// id.
        /// </summary>
        protected void LoadViews()
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                ddlViews.Items.Clear();
                ddlViews.Items.Add(new ListItem("No View selected", ""));

                // SelectedValue is an empty string, not null, on an empty list.
                if (!String.IsNullOrEmpty(ddlList.SelectedValue))
                {
                    using (SPSite site = new SPSite(ddlSite.SelectedValue))
                    using (SPWeb web = site.OpenWeb())
                    {
                        // With false, GetList returns null for an unknown id instead of throwing,
                        // and CurrentUserCanView then returns false, so only the placeholder
                        // remains.
                        SPList list = web.Lists.GetList(new Guid(ddlList.SelectedValue), false);

                        if (CurrentUserCanView(list))
                        {
                            foreach (SPView view in list.Views)
                            {
                                if (!String.IsNullOrEmpty(view.Title))
                                {
                                    ddlViews.Items.Add(new ListItem(view.Title));
                                }
                            }
                        }
                    }
                }
            });
        }

        public void SaveList()
        {
            
        }

        /// <summary>
        /// Returns true only if the user's effective rights contain every bit of the mask. Lists
        /// need ViewListItems; any other object, such as a web, needs ViewPages. A null item, or a
        /// request with no current user, gives false.
        /// </summary>
        private static Boolean CurrentUserCanView(SPSecurableObject item)
        {
            SPUser user = SPContext.Current.Web.CurrentUser;
            if (item == null || user == null)
                return false;

            SPBasePermissions mask = (item is SPList) ? SPBasePermissions.ViewListItems : SPBasePermissions.ViewPages;
            return (item.GetUserEffectivePermissions(user.LoginName) & mask) == mask;
        }

        protected void CreateTitle(String Title, string Description)
        {
            // Title and Description are written into the markup as given, which is why the Content
            // Type description escapes its brackets and quotes as entities.
            String html = "<span style=\"color: #000000;\"";

            if (!String.IsNullOrEmpty(Description))
            {
                html = html + " title=\"" + Description + "\"";
            }

            html = html + ">" + Title + ":</span><br>";
            this.Controls.Add(new LiteralControl(html));
        }

        protected void CreateSpacer()
        {
            this.Controls.Add(new LiteralControl("<br>&nbsp;<br>"));
        }

        /// <summary>
        /// Turns a server-relative URL into display text. For example, "/" gives "Root", or "Root
        /// (current)" when the current web is the root, and "/sites/a" stays "/sites/a".
        /// </summary>
        public String CreateFriendlyName(string url)
        {
            String FriendlyName = (url == "/") ? "Root" : url;

            SPWeb currentWeb = SPContext.Current.Web;

            // The check uses the raw URL, not the friendly name, so the root web still matches
            // "/".
            if (currentWeb.ServerRelativeUrl == url)
            {
                FriendlyName += " (current)";
            }

            return FriendlyName;
        }

        /// <summary>
        /// A new list changes the available fields and views, so each field list and the views are
        /// rebuilt; the direction lists do not depend on the list.
        /// </summary>
        protected void ddlList_SelectedIndexChanged(Object sender, EventArgs e)
        {
            LoadFields(ddlGroupField);
            LoadSortingFields(ddlGroupSortingField);
            LoadFields(ddlContentField);
            LoadSortingFields(ddlContentSortingField);
            LoadViews();
        }

        protected void ddlSite_SelectedIndexChanged(Object sender, EventArgs e)
        {
            // After RefreshLists no list is selected, so ddlList.SelectedValue is the first list's
            // id and the fields and views below are loaded from that list.
            RefreshLists();
            LoadFields(ddlGroupField);
            LoadSortingFields(ddlGroupSortingField);
            LoadFields(ddlContentField);
            LoadSortingFields(ddlContentSortingField);
            LoadViews();
        }

        protected void rblContentType_SelectedIndexChanged(Object sender, EventArgs e)
        {
            // "0" is Field. Any other value shows the template box instead of the field drop-down.
            if (rblContentType.SelectedValue == "0")
            {
                ddlContentField.Visible = true;
                txtContentTemplate.Visible = false;
            }
            else
            {
                ddlContentField.Visible = false;
                txtContentTemplate.Visible = true;
            }
        }

        protected void ckUseAjax_CheckedChanged(Object sender, EventArgs e)
        {
            // While Ajax is on, the view drop-down is disabled, and SyncChanges sets the same
            // state from the stored UseAjax.
            if (ckUseAjax.Checked)
            {
                ddlViews.Enabled = false;
            }
            else
            {
                ddlViews.Enabled = true;
            }
        }

        /// <summary>
        /// Copies every control value onto the web part. EnsureChildControls guarantees that the
        /// controls exist and hold the posted values, and the method returns true whatever was
        /// entered.
        /// </summary>
        public override Boolean ApplyChanges()
        {
            EnsureChildControls();
            if (WebPartToEdit != null)
            {
                ListWebPart wp = (ListWebPart)WebPartToEdit;
                        
                wp.NonCaseSensitiveGroups = ckNonCaseSensitive.Checked;
                wp.UseAjax = ckUseAjax.Checked;
                wp.SiteName = ddlSite.SelectedValue;
                wp.ListName = ddlList.SelectedValue;
                wp.GroupField = ddlGroupField.SelectedValue;
                // Item 0 is preselected in CreateContentTypeRBL, so there is a value to convert:
                // "0" or "1".
                wp.ContentType = (ListContentType)Convert.ToInt32(rblContentType.SelectedValue);
                wp.ContentField = ddlContentField.SelectedValue;
                wp.ContentTemplate = txtContentTemplate.Text;
                wp.GroupTemplate = txtGroupTemplate.Text;
                // This is the view title, because LoadViews uses the title as each item's value.
                wp.ViewName = ddlViews.SelectedValue;
                wp.GroupSortingField = ddlGroupSortingField.SelectedValue;
                wp.GroupSortingFieldDirection = ddlGroupSortingFieldDirection.SelectedValue;
                wp.ContentSortingField = ddlContentSortingField.SelectedValue;
                wp.ContentSortingFieldDirection = ddlContentSortingFieldDirection.SelectedValue;
            }
            return true;
        }

        /// <summary>
        /// Loads the stored settings into the controls in dependency order: site, lists, list,
        /// fields, content type, sort fields, templates, then views. Each drop-down is reloaded
        /// before its stored value is selected, because the loaders clear the items.
        /// </summary>
        public override void SyncChanges()
        {
            EnsureChildControls();

            if (WebPartToEdit != null)
            {
                ListWebPart wp = (ListWebPart)WebPartToEdit;

                        ckUseAjax.Checked = wp.UseAjax;
                        ckNonCaseSensitive.Checked = wp.NonCaseSensitiveGroups;
                        if (wp.UseAjax)
                        {
                            ddlViews.Enabled = false;
                        }
                        else
                        {
                            ddlViews.Enabled = true;
                        }

                


                        // When a site is saved, ddlList keeps the lists from CreateListDDL; on
                        // first load those came from this same saved site, selected in
                        // CreateSiteDDL.
                        if(!String.IsNullOrEmpty(wp.SiteName))
                        {
                            foreach(ListItem li in ddlSite.Items)
                            {
                                if(li.Value == wp.SiteName)
                                {
                                    li.Selected = true;
                                }
                                else
                                {
                                    li.Selected = false;
                                }
                            }                      

                        }
                        else
                        {
                            foreach(ListItem li in ddlSite.Items)
                            {
                                
                                SPWeb web = SPContext.Current.Web;
                                if(web.Url == li.Value)
                                {
                                    li.Selected = true;
                                }
                                else
                                {
                                    li.Selected = false;
                                }
                            }
                            
                            RefreshLists();
                            
                        }

                        // The flag lets only the first matching item be selected, while the loop
                        // still clears every other item. If no id matches, the drop-down falls
                        // back to its first list.
                        Boolean ListFound = true;
                        foreach (ListItem li in ddlList.Items)
                        {
                            if (li.Value == wp.ListName && ListFound)
                            {
                                li.Selected = true;
                                ListFound = false;
                            }
                            else
                            {
                                li.Selected = false;
                            }
                        }

                        Boolean GroupFieldFound = true;
                        // The fields are loaded only after the list is selected, so they belong to
                        // the saved list.
                        LoadFields(ddlGroupField);
                        foreach (ListItem li in ddlGroupField.Items)
                        {
                            if (li.Value == wp.GroupField && GroupFieldFound)
                            {
                                li.Selected = true;
                                GroupFieldFound = false;
                            }
                            else
                            {
                                li.Selected = false;
                            }
                        }

                        // ListField corresponds to item 0, "Field", in rblContentType.
                        if (wp.ContentType == ListContentType.ListField)
                        {                            
                            rblContentType.Items[0].Selected = true;
                            rblContentType.Items[1].Selected = false;
                            ddlContentField.Visible = true;
                            txtContentTemplate.Visible = false;
                        }
                        else
                        {
                            rblContentType.Items[0].Selected = false;
                            rblContentType.Items[1].Selected = true;
                            ddlContentField.Visible = false;
                            txtContentTemplate.Visible = true;
                        }

                        Boolean ContentFieldFound = true;
                        LoadFields(ddlContentField);
                        foreach (ListItem li in ddlContentField.Items)
                        {
                            if (li.Value == wp.ContentField && ContentFieldFound)
                            {
                                li.Selected = true;
                                ContentFieldFound = false;
                            }
                            else
                            {
                                li.Selected = false;
                            }
                        }

                        // Each reload clears the items, so the stored value is selected only
                        // afterwards.
                        LoadSortingFields(ddlGroupSortingField);
                        LoadDDLItem(ddlGroupSortingField, wp.GroupSortingField);

                        LoadSortingDirectionFields(ddlGroupSortingFieldDirection);
                        LoadDDLItem(ddlGroupSortingFieldDirection, wp.GroupSortingFieldDirection);

                        LoadSortingFields(ddlContentSortingField);
                        LoadDDLItem(ddlContentSortingField, wp.ContentSortingField);

                        LoadSortingDirectionFields(ddlContentSortingFieldDirection);
                        LoadDDLItem(ddlContentSortingFieldDirection, wp.ContentSortingFieldDirection);

                        txtContentTemplate.Text = wp.ContentTemplate;
                        txtGroupTemplate.Text = wp.GroupTemplate;

                        // The views come last, after the saved list is selected; a saved view
                        // title that no longer exists leaves "No View selected" shown.
                        LoadViews();
                        LoadDDLItem(ddlViews, wp.ViewName);
                    
            }


           }

        /// <summary>
        /// Selects every item whose value equals SelectedValue and clears all others. If none
        /// matches, nothing is selected and the drop-down shows its first item.
        /// </summary>
        protected void LoadDDLItem(DropDownList ddl, String SelectedValue)
        {

            foreach (ListItem li in ddl.Items)
            {
                if (li.Value == SelectedValue)
                {
                    li.Selected = true;
                }
                else
                {
                    li.Selected = false;
                }

            }

        }

    }
}
