/*
 * Renders a SharePoint list as a tab control inside a web part that can take a field value from a
 * connected provider. A provider connection stores its value in _connection through a callback.
 * Child controls are built late, in OnPreRender, where script and style registration and property
 * defaults come first and the Tabs control is added last. Tab creation depends on the licence
 * checks and on whether the current user, or an anonymous visitor, can view items in the list
 * whose Guid is held in ListName. List access runs under elevated privileges.
 */
using CyvaLix.Web.UI.WebControls.Lists;
using CyvaLix.Web.UI.WebControls.Lists.Editors;
using CyvaLix.Web.UI.WebControls.Lists.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System;
using System.Collections;
using System.Configuration;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace CalleLia.TabsList
{
  [ToolboxItem(false)]
  public class TabsList : ListWebPart
  {
    /// <summary>
    /// Field value received from a connected provider and handed to the Tabs constructor; it stays
    /// empty when no provider is connected or the provider supplies null.
    /// </summary>
    private string _connection = "";
    private IWebPartField _myProvider;

    /// <summary>
    /// Shared-scope string passed unchanged to the Tabs control in CreateTabs, as is
    /// ContentEndCode.
    /// </summary>
    [WebBrowsable(true)]
    [Personalizable(PersonalizationScope.Shared)]
    [Category("Additional Settings")]
    [WebDescription("A Html Code or a other string on the beginning of the content")]
    [WebDisplayName("Content begin code")]
    public string ContentBeginCode { get; set; }

    [Category("Additional Settings")]
    [Personalizable(PersonalizationScope.Shared)]
    [WebDescription("A Html Code or a other string on the end of the content")]
    [WebBrowsable(true)]
    [WebDisplayName("Content end code")]
    public string ContentEndCode { get; set; }

    /// <summary>
    /// A null value is ignored, so any earlier value is kept; a non-null value must be a string for
    /// the cast to succeed.
    /// </summary>
    private void ReceiveField(object objField)
    {
      if (objField == null)
        return;
      this._connection = (string) objField;
    }

    /// <summary>
    /// Stores the provider and asks it for its field value, which arrives through ReceiveField.
    /// </summary>
    [ConnectionConsumer("Field")]
    public void SetConnectionInterface(IWebPartField provider)
    {
      this._myProvider = provider;
      provider.GetFieldValue(new FieldCallback(this.ReceiveField));
    }

    /// <summary>
    /// Left empty so that children are created only in OnPreRender, after connection setup has had
    /// a chance to set _connection.
    /// </summary>
    protected override void CreateChildControls()
    {
    }

    protected override void OnPreRender(EventArgs e)
    {
      this.BackupHelper();
      // Defaults are applied before CreateTabs so that Tabs receives the defaulted TitleFontSize
      // and GroupTemplate.
      this.CreateControl();
      this.CreateTabs();
      base.OnPreRender(e);
    }

    protected void CreateControl()
    {
      CssRegistration.Register("TabsListJQuery.css", true);
      bool includeJQuery = true;
      // jQuery is included by default. UseExistingJQuery set to "1" turns it off, but
      // TabsOverrideJQuery set to "1" turns it back on, so with both set to "1" jQuery is still
      // included.
      if (ConfigurationManager.AppSettings["GALVEVIK.UseExistingJQuery"] != null && ConfigurationSettings.AppSettings["GALVEVIK.UseExistingJQuery"] == "1")
        includeJQuery = false;
      if (ConfigurationManager.AppSettings["GALVEVIK.TabsOverrideJQuery"] != null && ConfigurationSettings.AppSettings["GALVEVIK.TabsOverrideJQuery"] == "1")
        includeJQuery = true;
      if (includeJQuery)
        this.Page.ClientScript.RegisterClientScriptInclude("JQuery", this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "CalleLia.Altjquery.min.js"));
      // jQuery UI is registered whatever the settings above say.
      this.Page.ClientScript.RegisterClientScriptInclude("CalleLiaJQueryUI", this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "CalleLia.Altjquery-ui.min.js"));
      // The title falls back to the list's own title only when a list is chosen and no title is
      // set.
      if (!string.IsNullOrEmpty(this.ListName) && string.IsNullOrEmpty(this.Title))
        this.Title = this.GetListName(this.SiteName, this.ListName);
      if (this.TitleFontSize == 0)
        this.TitleFontSize = 11;
      // The early return only skips the GroupTemplate default, because nothing follows it.
      if (!string.IsNullOrEmpty(this.GroupTemplate))
        return;
      this.GroupTemplate = "[WebPart.Group]";
    }

    protected void CreateTabs()
    {
      Literal literal = new Literal();
      // If either licence check fails, only the err text is shown and no tabs are built.
      if (!this.initLicence())
      {
        literal.Text = this.err;
        this.Controls.Add(literal);
      }
      else if (!this.validateLicence())
      {
        literal.Text = this.err;
        this.Controls.Add(literal);
      }
      else
      {
        if (string.IsNullOrEmpty(this.ListName))
          return;
        // Any exception here, including a ListName that does not parse as a Guid, is replaced by a
        // fixed error message.
        try
        {
          if (this.HavePermission(this.SiteName, this.ListName))
          {
            SPSecurity.RunWithElevatedPrivileges(() =>
              {
                SPList list = this.GetLists()[new Guid(this.ListName)];
                Tabs tabs = new Tabs(this.ContentType, list, this.ViewName, this.ContentTemplate, this.GroupField, this.GroupSortingField, this.GroupSortingFieldDirection, this.ContentSortingField, this.ContentSortingFieldDirection, this._connection);
                tabs.ID = "Tabs";
                tabs.ContentField = this.ContentField;
                tabs.GroupTemplate = this.GroupTemplate;
                tabs.GroupBackgroundColor = this.GroupBackgroundColor;
                tabs.TitleBold = this.TitleBold;
                tabs.TitleFontSize = this.TitleFontSize;
                // AJAX is always off; the other settings are copied from this web part's
                // properties.
                tabs.UseAjax = false;
                tabs.NonCaseSensitiveGroups = this.NonCaseSensitiveGroups;
                tabs.ContentBeginCode = this.ContentBeginCode;
                tabs.ContentEndCode = this.ContentEndCode;
                tabs.LimitItemCount = this.LimitItemCount;
                this.Controls.Add(tabs);
              });
          }
          else
            this.Controls.Add(new LiteralControl("This user does not have the permission to read this content."));
        }
        catch
        {
          this.Controls.Add(new LiteralControl("Error loading Tabs (CreateTabs)"));
        }
      }
    }

    /// <summary>
    /// Only ViewListItems is checked. A signed-in user is checked with DoesUserHavePermissions.
    /// With no current user, the list's anonymous mask must contain ViewListItems, and any
    /// exception while reading it leaves the result false.
    /// </summary>
    protected bool HavePermission(string siteName, string listName)
    {
      bool havePermission = false;
      SPSecurity.RunWithElevatedPrivileges(() =>
      {
        using (SPSite spSite = new SPSite(siteName))
        using (SPWeb spWeb = spSite.OpenWeb())
        {
          SPList list = spWeb.Lists[new Guid(listName)];
          SPBasePermissions permissions = SPBasePermissions.ViewListItems;
          if (SPContext.Current.Web.CurrentUser == null)
          {
            havePermission = false;
            try
            {
              havePermission = (list.AnonymousPermMask64 & permissions) == permissions;
            }
            catch
            {
            }
          }
          else
            havePermission = list.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser, permissions);
        }
      });
      return havePermission;
    }

    /// <summary>
    /// Opens the web addressed by siteName and returns the title of the list whose Guid is in
    /// listName; unlike HavePermission, this runs without elevation.
    /// </summary>
    protected string GetListName(string siteName, string listName)
    {
      using (SPSite spSite = new SPSite(siteName))
      using (SPWeb spWeb = spSite.OpenWeb())
        return spWeb.Lists.GetList(new Guid(listName), false).Title;
    }

    public override EditorPartCollection CreateEditorParts()
    {
      // TabsConnectionEditor is added after the editor parts supplied by the base class.
      ArrayList arrayList = new ArrayList();
      arrayList.Add(new TabsConnectionEditor());
      return new EditorPartCollection(base.CreateEditorParts(), arrayList);
    }
  }
}
