/*
 * Shows a SharePoint list as an accordion: settings edited in the tool pane are copied onto a
 * CyvaLix Accordion child control, built during OnPreRender, and the client-side options go into a
 * startup script. An optional web part connection supplies a string, which is stored in
 * _connection and passed to the Accordion constructor. OnPreRender first registers the client
 * resources and fills in defaults for the title, font size and group template, then builds the
 * control only if both licence calls succeed and the user may view the list. RenderContents writes
 * the child markup and then the script that starts the accordion in the browser.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Runtime.InteropServices;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.WebControls;
using CyvaLix.Web.UI.WebControls.Lists;
using CyvaLix.Web.UI.WebControls.Lists.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using System.Security.Permissions;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

using System.Configuration;

namespace MeltaBex.MeltaBex
{
    /// <summary>
    /// WebPart to display a list as a accordion style list.
    /// </summary>
    [ToolboxItemAttribute(false)]
    public class MeltaBex : ListWebPart
    {

        //--- Configuration Properties

        IWebPartField _myProvider;
        /// <summary>
        /// Holds the value from the connected provider and starts as the empty string, so with no
        /// connection an empty value reaches the Accordion constructor.
        /// </summary>
        string _connection = "";

        #region configurationProperties


        /// <summary>
        /// Emitted as a JavaScript boolean literal and passed as the last argument of
        /// initAccordionList.
        /// </summary>
        private bool _AlwaysOpen;
        /// <summary>
        /// Accordion List doesn't have expandable options like "Expand/collapse", "Only one item open". When true all sections are always in expanded mode.
        /// </summary>
        [DefaultValue(false)]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("All expanded on startup (ignores other settings, elements are not clickable)")]
        [Category("List Style")]
        [WebDisplayName("Always open")]
        public bool AlwaysOpen
        {
            get { return _AlwaysOpen; }
            set { _AlwaysOpen = value; }
        }

        /// <summary>
        /// Unlike the other flags, this one goes to the script as the quoted string "1" or "0"
        /// rather than as a boolean literal.
        /// </summary>
        private bool _AllCollapsed;
        [DefaultValue(false)]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("All collapsed on startup")]
        [Category("List Style")]
        [WebDisplayName("All Collapsed")]

        public bool AllCollapsed
        {
            get { return _AllCollapsed; }
            set { _AllCollapsed = value; }
        }


        /// <summary>
        /// Passed to the script as an unquoted true or false, right after the collapsed flag.
        /// </summary>
        private bool _IsCollapsible;
        /// <summary>
        /// When true a click on the help area of a currently open section will close this section.
        /// </summary>
        [DefaultValue(false)]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("A click on the currently open section collapses it")]
        [Category("List Style")]
        [WebDisplayName("Collapsible")]
        public bool IsCollapsible
        {
            get { return _IsCollapsible; }
            set { _IsCollapsible = value; }
        }



        /// <summary>
        /// Hide Style for borders
        /// </summary>
        private bool _HideBorders;
        /// <summary>
        /// Copied onto the Accordion control; it is not passed to the startup script.
        /// </summary>
        [DefaultValue(false)]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("Hide borders")]
        [Category("List Style")]
        [WebDisplayName("Hide borders")]
        public bool HideBorders
        {
            get { return _HideBorders; }
            set { _HideBorders = value; }
        }




        /// <summary>
        /// Copied onto the Accordion control unchanged.
        /// </summary>
        private bool _CommaSeparated;
        [DefaultValue(false)]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("Generates a comma-separated output instead of a list style")]
        [Category("List Style")]
        [WebDisplayName("Comma-separated values")]
        public bool CommaSeparated
        {
            get { return _CommaSeparated; }
            set { _CommaSeparated = value; }
        }




        /// <summary>
        /// Sets Respective Property
        /// </summary>
        private bool _SwitchIndependent;
        /// <summary>
        /// Copied onto the Accordion control unchanged.
        /// </summary>
        [DefaultValue(false)]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("Groups can be independently expanded")]
        [Category("List Style")]
        [WebDisplayName("Switch independent")]
        public bool SwitchIndependent
        {
            get { return _SwitchIndependent; }
            set { _SwitchIndependent = value; }
        }





        /// <summary>
        /// An unset value is 0, the int default, so the first element opens; the number goes to the
        /// script as a quoted string, so 2 becomes "2".
        /// </summary>
        private int _InitalOpen;
        /// <summary>
        /// Defines which element will be open when the script starts. 0 = first
        /// </summary>
        [Category("List Style")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        [WebDisplayName("Start with Nth element open")]
        [WebDescription("If entered a value, not the first element is open when start (starts from 0)")]
        public int InitalOpen
        {
            get { return _InitalOpen; }
            set { _InitalOpen= value; }
        }





        /// <summary>
        /// Passed through to the Accordion control as is; null when never set.
        /// </summary>
        private string _CssStyles;
        [Category("List Style")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("Defines the css style of the content.")]
        [WebDisplayName("CSS styles")]
        public string CssStyles
        {
            get { return _CssStyles; }
            set { _CssStyles = value; }
        }





        /// <summary>
        /// The initializer matches the DefaultValue attribute, so a new instance and a reset
        /// property both give 5.
        /// </summary>
        private int _GroupTitlePaddingLeft = 5;
        [DefaultValue(5)]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("Group title padding left")]
        [Category("List Style")]
        [WebDisplayName("Group title padding left")]
        public int GroupTitlePaddingLeft
        {
            get { return _GroupTitlePaddingLeft; }
            set { _GroupTitlePaddingLeft = value; }
        }



        /// <summary>
        /// Copied onto the Accordion control unchanged, together with the matching end code below.
        /// </summary>
        private string _ContentBeginCode;
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("A Html Code or a other string on the beginning of the content")]
        [Category("Additional Settings")]
        [WebDisplayName("Content begin code")]
        public string ContentBeginCode
        {
            get { return _ContentBeginCode; }
            set { _ContentBeginCode = value; }
        }


        private string _ContentEndCode;
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("A Html Code or a other string on the end of the content")]
        [Category("Additional Settings")]
        [WebDisplayName("Content end code")]
        public string ContentEndCode
        {
            get { return _ContentEndCode; }
            set { _ContentEndCode = value; }
        }
        #endregion


        /// <summary>
        /// Receives the field value from the connected provider
        /// </summary>
        private void ReceiveField(object objField)
        {
            // A null value leaves the previous connection value in place; a non-string object
            // makes the cast throw.
            if (objField != null)
                _connection = (string)objField;
        }


        /// <summary>
        /// Sets connection for ddl
        /// </summary>
        [ConnectionConsumer("Field")]
        public void SetConnectionInterface(IWebPartField provider)
        {
            // The provider is kept, and it is asked for its value through ReceiveField, so
            // _connection gets filled in.
            this._myProvider = provider;
            // The value only reaches the accordion if ReceiveField has stored it before
            // CreateAccordion runs.
            provider.GetFieldValue(new FieldCallback(ReceiveField));
        }



        #region Constructor
        /// <summary>
        /// Initializes a new instance of the MeltaBex class
        /// </summary>
        public MeltaBex()
        {
        }

        #endregion


        #region Initialization

        /// <summary>
        /// OnPreRender Event Handler
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            // Runs before anything is built. CreateControl must come before CreateAccordion
            // because it supplies the default title font size and group template that
            // CreateAccordion copies onto the Accordion control.
            BackupHelper();

            //Render Grid Main
            this.CreateControl();
            this.CreateAccordion();


            base.OnPreRender(e);
        }


        /// <summary>
        /// Creates the initial controls tree.
        /// </summary>
        protected void CreateControl()
        {
           
            // Registers the stylesheet with the SharePoint page, separately from the script
            // includes below.
            CssRegistration.Register("AccordionList.css", true);

    
            #region JQuery detection

            ClientScriptManager cs = this.Page.ClientScript;
            // The script is served as an embedded web resource of the assembly holding this type.
            // RegisterClientScriptInclude adds a given key only once per page, so several
            // instances of this web part share one include.
            cs.RegisterClientScriptInclude("JQuery", cs.GetWebResourceUrl(this.GetType(), "MeltaBex.Altjquery.min.js"));

            //Register Style
            this.Page.ClientScript.RegisterClientScriptInclude("JQuery", this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "MeltaBex.AccordionList.css"));

            //Register JScript
            this.Page.ClientScript.RegisterClientScriptInclude("MeltaBexList", this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "MeltaBex.AccordionList.js"));


            #endregion

           

            //Title
            if (!string.IsNullOrEmpty(this.ListName) && string.IsNullOrEmpty(this.Title))
            {
                // Only when a list is chosen and no title has been set. This call opens the site
                // without elevation, and ListName must be a GUID string.
                this.Title = this.GetListName(SiteName, ListName);
            }

            //TitleFontSize
            if (this.TitleFontSize == 0)
            {
                // Zero is the int default, so a font size that was never set becomes 11.
                this.TitleFontSize = 11;
            }


            //GroupTemplate
            if (string.IsNullOrEmpty(this.GroupTemplate))
            {
                // An empty or null template is replaced by the default group token.
                this.GroupTemplate = @"[WebPart.Group]";
            }

        }

        /// <summary>
        /// Creates Accordion
        /// </summary>
        protected void CreateAccordion()
        {
            Literal litText = new Literal();

            // Both licence calls must return true before any list access happens. If either fails,
            // the text in err is shown in place of the accordion.
            if (initLicence())
            {
                //Validate
                if (this.validateLicence())
                {
                    // With no list selected, nothing is added and the web part stays empty.
                    if (!string.IsNullOrEmpty(this.ListName))
                    {
                        // This catch covers the permission check too, so a malformed GUID or a
                        // missing list shows the generic error text rather than the permission
                        // message.
                        try
                        {
                            //Custom rights
                            if (this.HavePermission(this.SiteName, this.ListName))
                            {
                                //Elevate Privilege
                                SPSecurity.RunWithElevatedPrivileges(delegate ()
                                {
                                    // The list is looked up by the GUID in ListName, inside the
                                    // elevated block.
                                    SPList list = this.GetLists()[new Guid(this.ListName)];

                                    //Activate Override
                                    Boolean OverrideGroupingField = (ConfigurationSettings.AppSettings["CW.OverrideGroupingField"] != null);
                                    // The override is active when the app setting key exists at
                                    // all; its value names the field to group by.
                                    if (OverrideGroupingField)
                                    {
                                        string OverrideGroupingFieldContent = ConfigurationSettings.AppSettings["CW.OverrideGroupingField"];

                                        try
                                        {

                                            // Swaps the configured group field for the id of the
                                            // named field. If the name is missing from the list,
                                            // the indexer throws and GroupField stays as
                                            // configured.
                                            this.GroupField = list.Fields[OverrideGroupingFieldContent].Id.ToString();
                                        }
                                        catch
                                        {
                                            // The warning is added before the accordion, and the
                                            // accordion is still built with the unchanged group
                                            // field.
                                            this.Controls.Add(new LiteralControl("Please check field name in override settings! '" + OverrideGroupingFieldContent + "' can't be found."));
                                        }
                                    }

                                    // Content, grouping and sorting settings and the connection
                                    // value are fixed at construction; the display settings are
                                    // assigned afterwards.
                                    CyvaLix.Web.UI.WebControls.Lists.Accordion accor = new CyvaLix.Web.UI.WebControls.Lists.Accordion(
                                        this.ContentType, list, this.ViewName, this.ContentTemplate,
                                        this.GroupField, this.GroupSortingField, this.GroupSortingFieldDirection,
                                        this.ContentSortingField, this.ContentSortingFieldDirection, _connection);

                                    //ID
                                    accor.ID = "Acc";

                                    //Set ContentField
                                    accor.ContentField = this.ContentField;

                                    //Set GroupTemplate
                                    accor.GroupTemplate = this.GroupTemplate;

                                    //Bold Setting
                                    accor.TitleBold = this.TitleBold;

                                    //Font Size for Titles
                                    accor.TitleFontSize = this.TitleFontSize;

                                    //Enable AJAX
                                    accor.UseAjax = this.UseAjax;

                                    //Display Item Count
                                    accor.DisplayItemCount = this.DisplayItemCount;

                                    //Limit Item Count
                                    accor.LimitItemCount = this.LimitItemCount;

                                    //Group Background Color
                                    accor.GroupBackgroundColor = this.GroupBackgroundColor;

                                    //Hide Borders
                                    accor.HideBorders = this.HideBorders;

                                    //Comma Separated
                                    accor.CommaSeparated = this.CommaSeparated;

                                    //Switch Independent
                                    accor.SwitchIndependent = this.SwitchIndependent;

                                    //CSS Styles
                                    accor.CssStyles = this.CssStyles;

                                    //GroupTitlePaddingLeft
                                    accor.GroupTitlePaddingLeft = this.GroupTitlePaddingLeft;

                                    //Content Begin Code
                                    accor.ContentBeginCode = this.ContentBeginCode;

                                    //Content End Code
                                    accor.ContentEndCode = this.ContentEndCode;

                                    // Added while still inside the elevated delegate, after every
                                    // property has been copied.
                                    this.Controls.Add(accor);
                                });
                            }
                            else
                            {   
                                // Shown when HavePermission returns false, which includes
                                // anonymous users whose list mask lacks view rights.
                                Controls.Add(new LiteralControl("This user does not have the permission to read this content."));
                                return;
                            }
                        }
                        catch
                        {
                            // Any exception in the lookup, the override or the construction ends
                            // up here, and it replaces the whole accordion with one message.
                            this.Controls.Add(new LiteralControl("Error loading Accordion (CreateAccordion)"));
                        }
                    }
                }
                else
                {
                    // The same err text is shown whichever of the two licence calls failed.
                    litText.Text = err;

                    //AddItem Control
                    this.Controls.Add(litText);
                }
            }
            else
            {
                litText.Text = err;

                //AddItem Control
                this.Controls.Add(litText);
            }
        }

       

        /// <summary>
        /// Check if the user has permissions to read the site information.
        /// </summary>
        protected bool HavePermission(string siteName, string listName)
        {
          
            // Starts false, so any path that does not assign it denies access.
            bool havePermission = false;
            // Elevation lets the site and list be opened whatever the current user's rights are.
            // The check itself still uses the requesting user from SPContext.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
             

                using (SPSite site = new SPSite(siteName))
                using (SPWeb web = site.OpenWeb())
                {
                    // A GUID that names no list makes this lookup throw. The exception leaves this
                    // method and is caught in CreateAccordion.
                    SPList curList = web.Lists[new Guid(listName)];

                    if (SPContext.Current.Web.CurrentUser == null)
                    {
                        // An anonymous request gets access only through the list's anonymous
                        // permission mask.
                        havePermission = false;

                        try
                        {
                            // The AND keeps only the ViewListItems bit. A mask holding
                            // ViewListItems plus other rights yields exactly ViewListItems, so the
                            // result is true. If the read throws, the value stays false.
                            havePermission =
                                (curList.AnonymousPermMask64 & SPBasePermissions.ViewListItems) == SPBasePermissions.ViewListItems;
                        }
                        catch
                        {
                            //Can't read        
                        }
                    }
                    else
                    {
                        // For a signed-in user, the list's own permission check gives the answer.
                        havePermission =
                            curList.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser, SPBasePermissions.ViewListItems);
                    }
                }
            });
            // The delegate has run to completion by this point, so the value it set is returned.
            return havePermission;
        }

        /// <summary>
        /// Get Listname
        /// </summary>
        protected string GetListName(string siteName, string listName)
        {
            // Runs as the current user, without elevation; the site and web are disposed when the
            // using blocks end.
            using (SPSite site = new SPSite(siteName))
            using (SPWeb web = site.OpenWeb())
            {
                // Looked up by GUID, so ListName must hold a valid GUID string.
                return web.Lists.GetList(new Guid(listName), false).Title;
            }
        }


        /// <summary>
        /// Renders Html Contents to output.
        /// </summary>
        /// <param name="writer">HtmlTextWriter Content Stream</param>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            // The base content comes first, so the accordion markup is in the output before the
            // script that starts it.
            base.RenderContents(writer);

            // Convert from bool to int
            string AllCollapsedInt = (this.AllCollapsed ? "1" : "0");

            // These become JavaScript literals, not strings, because they go into the call without
            // quotes.
            string IsCollapsibleStr = (this.IsCollapsible ? "true" : "false");

            // Passed last; the property description says it overrides the other settings.
            string AlwaysOpenStr = (this.AlwaysOpen ? "true" : "false");

            // With the ClientID, AllCollapsed true, IsCollapsible false, InitalOpen 2 and
            // AlwaysOpen false, the call is initAccordionList(ClientID,"1",false, "2", false), run
            // when the document is ready.
            writer.WriteLine("<script language=\"javascript\">AltjQuery(document).ready(function () { initAccordionList(\"" + ClientID + "\",\"" + AllCollapsedInt + "\"," + IsCollapsibleStr + ", \"" + InitalOpen + "\", " + AlwaysOpenStr + "); });</script>");
        }


        /// <summary>
        /// Creates editor sections for the WebPart
        /// </summary>
        public override EditorPartCollection CreateEditorParts()
        {
            // Holds the extra editor parts that are added to those from the base class.
            ArrayList editors = new ArrayList();
            // False is handed to the ListEditor constructor as its AjaxOption.
            editors.Add(new AccordionConnectionEditor(false));

            // The base editors come first, and the accordion editor follows them in the tool pane.
            return new EditorPartCollection(base.CreateEditorParts(), editors);
        }


        #endregion
    }

    /// <summary>
    /// Editor part for the tool pane. It fixes its ID and title and leaves everything else to
    /// ListEditor.
    /// </summary>
    public class AccordionConnectionEditor : CyvaLix.Web.UI.WebControls.Lists.Editors.ListEditor
    {
        /// <summary>
        /// The flag is handed straight to the base editor. The fixed ID means the tool pane holds
        /// one such editor per web part.
        /// </summary>
        public AccordionConnectionEditor(bool AjaxOption)
            : base(AjaxOption)
        {
            

            //ID
            this.ID = "ACEditor";

            //Title
            this.Title = "Accordion Connection";
        }

    }
}
