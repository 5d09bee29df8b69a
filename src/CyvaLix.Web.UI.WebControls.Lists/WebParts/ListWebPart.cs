/*
 * Defines a SharePoint web part base that holds shared, personalizable settings for a grouped list
 * display, finds the web those settings point at, backs those settings up to a list in another
 * site collection or restores them from it, and checks a license key or an evaluation period.
 * Sites opened by GetCurrentWeb are kept in openedSites until OnUnload disposes them. BackupHelper
 * takes its mode and storage location from appSettings and runs with elevated privileges; a
 * restore writes the stored values both to the persisted part with the same ID and to this
 * instance. initLicence stamps InstallDate on first use, and validateLicence's trial countdown
 * counts from that date; both report problems by appending text to err.
 */
using System;
using System.Data;
using System.Configuration;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.ComponentModel;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace CyvaLix.Web.UI.WebControls.Lists.WebParts
{
    /// <summary>
    /// Base web part whose personalizable settings describe which list, view, grouping, sorting and
    /// templates to show; the settings marked WebBrowsable(false) are not shown in the default
    /// property pane.
    /// </summary>
    public class ListWebPart : WebPart
    {
        /// <summary>
        /// Collects HTML-formatted messages from initLicence and validateLicence; each message is
        /// appended, so several can build up within one instance.
        /// </summary>
        protected string err;

        private string groupBackgroundColor;
        [WebBrowsable(), WebDisplayName("Group background color"), Personalizable(PersonalizationScope.Shared), Category("List Style"), WebDescription("Group background color"), DefaultValue("")]
        public string GroupBackgroundColor
        {
            get { return groupBackgroundColor; }
            set { groupBackgroundColor = value; }
        }

        private int titleFontSize;
        [Personalizable(PersonalizationScope.Shared), Category("List Style"), WebDisplayName("Title Font Size"), DefaultValue(16), WebDescription("The Font Size of a Title"), WebBrowsable(true)]
        public int TitleFontSize
        {
            get { return titleFontSize; }
            set { titleFontSize = value; }
        }


        private bool titleBold;
        [Category("List Style"), WebDisplayName("Title Bold"), DefaultValue(false), WebBrowsable(true), Personalizable(PersonalizationScope.Shared), WebDescription("Whether the Title is Bold")]
        public bool TitleBold
        {
            get { return titleBold; }
            set { titleBold = value; }
        }



        private string siteUrl;
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)]
        public string SiteUrl
        {
            get { return siteUrl; }
            set { siteUrl = value; }
        }

        private bool useAjax;
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public bool UseAjax
        {
            get { return useAjax; }
            set { useAjax = value; }
        }

        private bool nonCaseSensitiveGroups;
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)]
        public bool NonCaseSensitiveGroups
        {
            get { return nonCaseSensitiveGroups; }
            set { nonCaseSensitiveGroups = value; }
        }

        private bool displayItemCount;
        [Category("Additional Settings"), WebDisplayName("Display item count"), DefaultValue(false), WebBrowsable(true), Personalizable(PersonalizationScope.Shared), WebDescription("Indicates whether to display the count of items for each group")]
        public bool DisplayItemCount
        {
            get { return displayItemCount; }
            set { displayItemCount = value; }
        }

        private int limitItemCount;
        [Personalizable(PersonalizationScope.Shared), WebDisplayName("Limit item count"), WebBrowsable(true), DefaultValue(false), WebDescription("Sets the maximum item count displayed per group (0 means all items)"), Category("Additional Settings")]
        public int LimitItemCount
        {
            get { return limitItemCount; }
            set { limitItemCount = value; }
        }

        /// <summary>
        /// GetCurrentWeb uses this value as a site URL, and BackupHelper skips a backup while it is
        /// empty.
        /// </summary>
        private string siteName;
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)]
        public string SiteName
        {
            get { return siteName; }
            set { siteName = value; }
        }

        private string listName;
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public string ListName
        {
            get
            {
                return listName;
            }
            set
            {
                listName = value;
            }
        }

        private string viewName;
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)]
        public string ViewName
        {
            get { return viewName; }
            set { viewName = value; }
        }

        private string groupField;
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public string GroupField
        {
            get { return groupField; }
            set { groupField = value; }
        }

        private string groupSortingField;
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public string GroupSortingField
        {
            get { return groupSortingField; }
            set { groupSortingField = value; }
        }

        private string groupSortingFieldDirection;
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)]
        public string GroupSortingFieldDirection
        {
            get { return groupSortingFieldDirection; }
            set { groupSortingFieldDirection = value; }
        }

        private string contentSortingField;
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)]
        public string ContentSortingField
        {
            get { return contentSortingField; }
            set { contentSortingField = value; }
        }

        private string contentSortingFieldDirection;
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public string ContentSortingFieldDirection
        {
            get { return contentSortingFieldDirection; }
            set { contentSortingFieldDirection = value; }
        }

        private string groupTemplate;
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public string GroupTemplate
        {
            get { return groupTemplate; }
            set { groupTemplate = value; }
        }

        /// <summary>
        /// A restore turns the stored text "ListField" into ListField and any other text into
        /// Template.
        /// </summary>
        private ListContentType contentType;
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public ListContentType ContentType
        {
            get { return contentType; }
            set { contentType = value; }
        }


        private string contentField;
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)]
        public string ContentField
        {
            get { return contentField; }
            set { contentField = value; }
        }

        private string contentTemplate;
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)]
        public string ContentTemplate
        {
            get { return contentTemplate; }
            set { contentTemplate = value; }
        }

        /// <summary>
        /// validateLicence raises this by 30 each time it is called with the special extension key,
        /// so the change holds only for this instance.
        /// </summary>
        private int evaldays = 30;  // 30 day trial

        /// <summary>
        /// MinValue means no date has been stamped yet; initLicence checks for it before stamping.
        /// </summary>
        private DateTime installDate = DateTime.MinValue;

        public ListWebPart()
        {
        }



        /// <summary>
        /// No editor parts of its own; the parts add theirs. Mono's WebPart lacks this IWebEditable
        /// member, which .NET's WebPart has.
        /// </summary>
        public virtual EditorPartCollection CreateEditorParts()
        {
            return EditorPartCollection.Empty;
        }

        /// <summary>
        /// Every SPSite created by GetCurrentWeb is added here so OnUnload can dispose it after the
        /// webs opened from it are no longer in use.
        /// </summary>
        private readonly List<SPSite> openedSites = new List<SPSite>();

        /// <summary>
        /// A non-empty SiteName opens a web from that URL; its site stays open while the web is in
        /// use and is disposed when the part unloads. Otherwise the web comes from the current
        /// request context.
        /// </summary>
        protected SPWeb GetCurrentWeb()
        {
            // With a SiteName, each call creates a new SPSite and a new web, so repeated calls,
            // including each one through GetLists, open more sites.
            if (!string.IsNullOrEmpty(SiteName))
            {
                SPSite site = new SPSite(SiteName);
                openedSites.Add(site);
                return site.OpenWeb();
            }
            else
            {
                // The context web is owned by SharePoint and is not added to openedSites.
                return SPContext.Current.Web;
            }
        }

        protected SPListCollection GetLists()
        {
            return GetCurrentWeb().Lists;
        }

        protected override void OnUnload(EventArgs e)
        {
            // Disposes the sites in the order they were opened, then lets the base class finish
            // unloading.
            foreach (SPSite site in openedSites)
                site.Dispose();
            base.OnUnload(e);
        }

        public bool ListExists(string ListName, SPListCollection Lists)
        {
            // Linear scan of list titles, using string.Equals, which is ordinal and
            // case-sensitive; returns false for an empty collection.
            foreach (SPList l in Lists)
            {
                if (l.Title.Equals(ListName)) return true;
            }
            return false;
        }

        /// <summary>
        /// Reports whether the key exists in appSettings; when it does not, value is left as an
        /// empty string, and a key set to an empty string still counts as found.
        /// </summary>
        protected bool GetAppSetting(string key, out string value)
        {
            value = "";
            if (ConfigurationManager.AppSettings[key] != null)
            {
                value = ConfigurationManager.AppSettings[key];
                return true;
            }
            else
                return false;

        }

        /// <summary>
        /// Backs up or restores the web part configuration
        /// </summary>
        protected void BackupHelper()
        {
            bool debug;
            string strDebug;

            // The trace shows settings and stack traces, so only a site collection administrator
            // gets it.
            debug = Page.Request.Params["AccordionDebug"] == "1" && SPContext.Current.Web.UserIsSiteAdmin;
            strDebug = "";

            // Everything below runs under elevated privileges, and nothing happens at all unless
            // appSettings has a CW.BackupTool key.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                string value;
                bool errFlag;
                string mode, siteName, listName;
                string strContent, currentSite, title;
                ArrayList al;

                if (ConfigurationManager.AppSettings["CW.BackupTool"] != null)
                {
                    if (debug)
                        strDebug += "AppSettings found<br>";
                    errFlag = false;
                    // Lowercasing the mode lets "Backup" or "RESTORE" match the comparisons below.
                    mode = ConfigurationManager.AppSettings["CW.BackupTool"].ToLower();
                    siteName = "";
                    listName = "";
                    if (debug)
                        strDebug += "mode = " + SPEncode.HtmlEncode(mode) + "<br>";
                    // The storage site URL and list name must both be configured; if either is
                    // missing, errFlag makes the part show an appSettings error instead.
                    if (GetAppSetting("CW.BackupTool.Site", out value))
                    {
                        siteName = value;
                        if (debug)
                            strDebug += "siteName = " + SPEncode.HtmlEncode(value) + "<br>";
                        if (GetAppSetting("CW.BackupTool.List", out value))
                        {
                            listName = value;
                            if (debug)
                                strDebug += "listName = " + SPEncode.HtmlEncode(value) + "<br>";
                        }
                        else
                            errFlag = true;
                    }
                    else
                        errFlag = true;

                    if (!errFlag)
                    {
                        try
                        {
                            // The storage site and web come from the configured URL and are
                            // disposed at the end of this block, separately from the sites in
                            // openedSites.
                            using (SPSite storageSite = new SPSite(siteName))
                            using (SPWeb storageWeb = storageSite.OpenWeb())
                            {
                                SPListCollection lcol = storageWeb.Lists;

                                // Writes through storageWeb in this block need unsafe updates. The flag
                                // is reset near the end of the using block, but not when an
                                // exception skips that line.
                                storageWeb.AllowUnsafeUpdates = true;

                                // Creates the storage list on first use with the Site,
                                // Identification, Content and Restored columns that the backup and
                                // restore queries depend on.
                                if (!this.ListExists(listName, lcol))
                                {
                                    if (debug)
                                        strDebug += "Create list -> ";
                                    try
                                    {
                                        lcol.Add(listName, "CyvaLix Accordion Backup List", SPListTemplateType.GenericList);
                                        SPList temp = lcol[listName];
                                        temp.Fields.Add("Site", SPFieldType.Text, true);
                                        temp.Fields.Add("Identification", SPFieldType.Text, true);
                                        temp.Fields.Add("Content", SPFieldType.Text, true);
                                        temp.Fields.Add("Restored", SPFieldType.Boolean, true);
                                        storageWeb.Update();
                                        if (debug)
                                            strDebug += "done<br>";
                                    }
                                    catch
                                    {
                                        // Processing continues after this message; if the list
                                        // still does not exist, the later lcol[listName] lookup
                                        // throws and the outer catch reports it.
                                        this.Controls.Add(new LiteralControl("<br>Error creating list<br>"));
                                        if (debug)
                                            strDebug += "error<br>";
                                    }
                                }
                                else
                                {
                                    if (debug)
                                        strDebug += "List found<br>";
                                }

                                if (debug)
                                {
                                    // Debug output only; the backup branch reads the same URL
                                    // again for its record key.
                                    currentSite = SPContext.Current.Web.ServerRelativeUrl;
                                    strDebug += "<b>currentSite = " + SPEncode.HtmlEncode(currentSite) + "</b><br>";
                                }

                                if (mode == "backup")
                                {
                                    // Checks the SiteName property, not the local siteName used
                                    // for storage, so a part with no configured site is not backed
                                    // up.
                                    if (!string.IsNullOrEmpty(SiteName))
                                    {
                                        strContent = "";
                                        currentSite = "";
                                        title = "";

                                        // The order of these twelve values is the contract with
                                        // the restore branch, which reads them back by index 0 to
                                        // 11.
                                        al = new ArrayList();
                                        al.Add(this.SiteName);
                                        al.Add(this.ListName);
                                        al.Add(this.ViewName);
                                        al.Add(this.GroupField);
                                        al.Add(this.GroupSortingField);
                                        al.Add(this.GroupSortingFieldDirection);
                                        al.Add(this.ContentSortingField);
                                        al.Add(this.ContentSortingFieldDirection);
                                        al.Add(this.GroupTemplate);
                                        al.Add(this.ContentType.ToString());
                                        al.Add(this.ContentField);
                                        al.Add(this.ContentTemplate);

                                        // Each value is followed by "¨;---;" (6 characters), and
                                        // the last 5 are then cut, leaving only the trailing "¨".
                                        // For two values a and b, "a¨;---;b¨;---;" becomes
                                        // "a¨;---;b¨"; a null value adds only the separator.
                                        strContent += al.Cast<string>().Aggregate("", (current, item) => current + (item + @"¨;---;"));
                                        strContent = strContent.Remove(strContent.Length - 5);

                                        if (debug)
                                            strDebug += "strContent = " + SPEncode.HtmlEncode(strContent) + "<br>";
                                        currentSite = SPContext.Current.Web.ServerRelativeUrl;
                                        title = this.Title;
                                        if (debug)
                                            strDebug += "title = " + SPEncode.HtmlEncode(title) + "<br>";

                                        SPQuery query = new SPQuery();
                                        // The record key is the part's Title plus the current
                                        // web's server-relative URL, so two parts with the same
                                        // title on one web share a single record.
                                        query.Query = @"<Where><And><Eq><FieldRef Name='Identification' /><Value Type='Text'>" + SPEncode.HtmlEncode(title) + @"</Value></Eq><Eq><FieldRef Name='Site' /><Value Type='Text'>" + SPEncode.HtmlEncode(currentSite) + @"</Value></Eq></And></Where>";
                                        SPListItemCollection listItems = lcol[listName].GetItems(query);
                                        listItems.GetEnumerator();
                                        // Only the first matching item is used.
                                        if (listItems.Count > 0)
                                        {
                                            //Record was found update the content value
                                            if (debug)
                                                strDebug += "Entry found, replacing value<br>";

                                            SPListItem objItem = listItems[0];
                                            // The item is written only when the stored text
                                            // differs, which avoids a new item version on every
                                            // request.
                                            if (objItem["Content"].ToString() != strContent)
                                            {
                                                objItem["Content"] = strContent;
                                                objItem.Update();
                                            }
                                        }
                                        else
                                        {
                                            //Record was not found, create a new record
                                            if (debug)
                                                strDebug += "Creating new entry<br>";

                                            // Title is set to the part's title alongside
                                            // Identification.
                                            SPListItem newItem = lcol[listName].AddItem();
                                            newItem["Site"] = currentSite;
                                            newItem["Identification"] = title;
                                            newItem["Title"] = title;
                                            newItem["Content"] = strContent;
                                            newItem["Restored"] = false;
                                            newItem.Update();
                                        }
                                    }
                                    else
                                    {
                                        if (debug)
                                            strDebug += "Empty/invalid configuration found, backup skipped<br>";
                                    }
                                }
                                else if (mode == "restore")
                                {
                                    if (debug)
                                        strDebug += "Entering restore mode<br>";

                                    SPQuery query = new SPQuery();
                                    // Looks up the same key as the backup. The query does not
                                    // filter on Restored, so each request in restore mode applies
                                    // the record again.
                                    query.Query = @"<Where><And><Eq><FieldRef Name='Identification' /><Value Type='Text'>" + SPEncode.HtmlEncode(this.Title) + @"</Value></Eq><Eq><FieldRef Name='Site' /><Value Type='Text'>" + SPEncode.HtmlEncode(SPContext.Current.Web.ServerRelativeUrl) + @"</Value></Eq></And></Where>";
                                    
                                    SPListItemCollection listItems = lcol[listName].GetItems(query);
                                    listItems.GetEnumerator();

                                    if (listItems.Count > 0)
                                    {
                                        SPListItem objItem = listItems[0];

                                        strContent = objItem["Content"].ToString();
                                        // Splitting on ";---;" leaves each piece ending in "¨",
                                        // which the loop removes: "a¨;---;b¨" gives "a¨" and "b¨",
                                        // then "a" and "b".
                                        string[] arrayRawData = strContent.Split(new string[] { @";---;" }, StringSplitOptions.None);
                                        for (int i = 0; i < arrayRawData.Length; i++)
                                        {
                                            arrayRawData[i] = arrayRawData[i].Remove(arrayRawData[i].Length - 1);
                                            if (debug)
                                            {
                                                strDebug += "arrayRawData #" + i + " = " + SPEncode.HtmlEncode(arrayRawData[i]) + "<br>";
                                            }
                                        }

                                        //Manage domain prefix change
                                        if (GetAppSetting("CW.BackupTool.ChangeDomainPrefix", out value))
                                        {
                                            string src = arrayRawData[0];
                                            string dst = value;

                                            int domainStart = src.IndexOf("http://");
                                            int domainEnd = src.IndexOf('.');

                                            if (domainStart != -1 && domainEnd > domainStart + 7)
                                            {
                                                domainStart += 7;
                                                string sourceDomain = src.Substring(domainStart, domainEnd - domainStart);
                                                arrayRawData[0] = src.Replace(sourceDomain, dst);
                                                if (debug)
                                                {
                                                    strDebug += "ChangeDomainPrefix: " + SPEncode.HtmlEncode(sourceDomain) + " =&gt; " + SPEncode.HtmlEncode(dst) + "<br>";
                                                }
                                            }
                                        }

                                        // The manager works on the page of the current request in
                                        // shared scope, so the changes it saves reach every user
                                        // of the page.
                                        using (SPLimitedWebPartManager manager	= SPContext.Current.Web.GetLimitedWebPartManager(HttpContext.Current.Request.Url.ToString(),	PersonalizationScope.Shared))
                                        {
                                            try
                                            {
                                                // Only the part with the same ID as this instance is
                                                // written. An exception from any index 1 to 11 of a
                                                // short record lands in the catch below, which
                                                // leaves the part unchanged and says so.
                                                foreach (ListWebPart listWebPart in manager.WebParts.Cast<WebPart>().Where(part => part.ID == this.ID).OfType<ListWebPart>())
                                                {
                                                    listWebPart.SiteName = arrayRawData[0];
                                                    listWebPart.ListName = arrayRawData[1];
                                                    listWebPart.ViewName = arrayRawData[2];
                                                    listWebPart.GroupField = arrayRawData[3];
                                                    listWebPart.GroupSortingField = arrayRawData[4];
                                                    listWebPart.GroupSortingFieldDirection = arrayRawData[5];
                                                    listWebPart.ContentSortingField = arrayRawData[6];
                                                    listWebPart.ContentSortingFieldDirection = arrayRawData[7];
                                                    listWebPart.GroupTemplate = arrayRawData[8];
                                                    // Same mapping as for this instance below: only
                                                    // "ListField" gives ListField.
                                                    listWebPart.ContentType = (arrayRawData[9] == "ListField" ? ListContentType.ListField : ListContentType.Template);
                                                    listWebPart.ContentField = arrayRawData[10];
                                                    listWebPart.ContentTemplate = arrayRawData[11];

                                                    // Persists the changed copy held by the manager;
                                                    // setting the values alone would not store them.
                                                    manager.SaveChanges(listWebPart);
                                                    if (debug)
                                                        strDebug += "WP configuration written<br>";
                                                }
                                                // Copies the values into this instance as well, so
                                                // the current request already renders the restored
                                                // settings.
                                                this.SiteName = arrayRawData[0];
                                                this.ListName = arrayRawData[1];
                                                this.ViewName = arrayRawData[2];
                                                this.GroupField = arrayRawData[3];
                                                this.GroupSortingField = arrayRawData[4];
                                                this.GroupSortingFieldDirection = arrayRawData[5];
                                                this.ContentSortingField = arrayRawData[6];
                                                this.ContentSortingFieldDirection = arrayRawData[7];
                                                this.GroupTemplate = arrayRawData[8];
                                                this.ContentType = (arrayRawData[9] == "ListField" ? ListContentType.ListField : ListContentType.Template);
                                                this.ContentField = arrayRawData[10];
                                                this.ContentTemplate = arrayRawData[11];

                                                // Marks the record once the values have been
                                                // applied; the restore query never reads this flag.
                                                objItem["Restored"] = true;
                                                objItem.Update();

                                                if (debug)
                                                    strDebug += "Session configuration written<br>";
                                            }
                                            catch
                                            {
                                                this.Controls.Add(new LiteralControl("<br>Error restoring web part configuration!<br>"));
                                            }
                                            finally
                                            {
                                                // Disposes the web the manager holds once the
                                                // restore has been attempted, whether it succeeded
                                                // or failed.
                                                if (manager.Web != null)
                                                {
                                                    manager.Web.Dispose();
                                                }
                                            }
                                        }


                                    }
                                    else
                                    {
                                        this.Controls.Add(new LiteralControl("<br>No record found for current web part!<br>"));
                                        if (debug)
                                            strDebug += "No record found for current web part<br>";
                                    }
                                }
                                else
                                {
                                    // Any mode other than "backup" or "restore" only shows this
                                    // message; the storage list may already have been created by
                                    // then.
                                    this.Controls.Add(new LiteralControl("<br>Invalid backup mode, define 'backup' or 'restore'<br>"));
                                }

                                // Turns unsafe updates off again on the normal path before the
                                // storage web is disposed.
                                storageWeb.AllowUnsafeUpdates = false;
                            }

                            // On success the debug trace is shown only here, after the storage
                            // site is closed.
                            if (debug)
                                this.Controls.Add(new LiteralControl(strDebug));

                        }
                        catch (Exception e)
                        {
                            // Catches failures anywhere in the storage work, such as a bad site
                            // URL, a missing list or a malformed record, and shows the exception
                            // text only in debug mode.
                            this.Controls.Add(new LiteralControl("<br>Error accessing defined list for backup/restore!<br>"));
                            if (debug)
                            {
                                this.Controls.Add(new LiteralControl(strDebug));
                                this.Controls.Add(new LiteralControl(SPEncode.HtmlEncode(e.ToString()) + "<br>"));
                            }
                        }
                    }
                    else
                    {
                        // Reached when the storage site or list key is missing from appSettings.
                        this.Controls.Add(new LiteralControl("<br>Error accessing appSettings keys!<br>"));
                    }
                }

            });
        }





        [WebDescription("Enter your Product License Key")]
        [Personalizable, WebDisplayName("License Key"), WebBrowsable(true)]
        public string LicenseKey
        {
            get { return licenseKey; }
            set { licenseKey = value; }
        }
        private string licenseKey;

        [Personalizable, WebDisplayName("Install Date"), WebBrowsable(false)]
        public DateTime InstallDate
        {
            get { return installDate; }
            set { installDate = value; }
        }

        /// <summary>
        /// Must run before validateLicence, because the trial countdown in validateLicence measures
        /// days since InstallDate, and an unset MinValue date would count as long expired.
        /// </summary>
        protected bool initLicence()
        {

            // Stamps only once and only while no AEMC key is configured; in every other case the
            // method returns true without changing anything.
            if (InstallDate == DateTime.MinValue && string.IsNullOrEmpty(ConfigurationSettings.AppSettings["AEMC"]))
            {
                try
                {
                    bool selfPersonalization = false;
                    // A WebPartManager on the page is the condition for marking personalization
                    // dirty, so that the new InstallDate is saved.
                    WebPartManager manager = WebPartManager.GetCurrentWebPartManager(this.Page);
                    if (manager != null)
                    {
                        selfPersonalization = true;
                    }
                    InstallDate = DateTime.Now;

                    if (selfPersonalization)
                    {
                        SetPersonalizationDirty();
                    }
                    return true;
                }
                catch (Exception wpme)
                {
                    // Failures return false and append the message to err, leaving InstallDate as
                    // the catch found it.
                    err += "Web Part Manager:" + wpme.Message;
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Returns true when a key passes the checks or the trial is still running; otherwise it
        /// appends the reason to err and returns false. key stays 0 until a check succeeds and is
        /// set to 4 on success.
        /// </summary>
        protected bool validateLicence()
        {
            string LK = this.LicenseKey;
            // This special value extends the trial for this instance and is then treated like an
            // empty key, so the fallback lookups below still run.
            if (LK == "ExtendEvaluationPeriod30")
            {
                evaldays = evaldays + 30;
                LK = "";
            }
            string msg = "";
            string msg2 = "";
            bool debug = false;
            int key = 0;

            // Key sources in order: the LicenseKey property, then the AEMC setting, then the AEWB
            // setting, then a License.txt file.
            if (string.IsNullOrEmpty(LK))
                LK = ConfigurationSettings.AppSettings["AEMC"];
            if (string.IsNullOrEmpty(LK))
                LK = ConfigurationSettings.AppSettings["AEWB"];

            // file - static license key for trial copy of http sites
            if (string.IsNullOrEmpty(LK))
            {
                try
                {
                    // Takes the physical _layouts folder, drops its last path segment, and reads
                    // the file from a Features subfolder beside it; read errors are swallowed.
                    string mp = HttpContext.Current.Server.MapPath("~\\_layouts");
                    int xp = mp.LastIndexOf("\\");
                    System.IO.StreamReader sr = new System.IO.StreamReader(mp.Substring(0, xp) + @"\Features\VEAAccorionList\License.txt");
                    LK = sr.ReadToEnd();
                    sr.Close();
                }
                catch (Exception e2)
                {
                    if (debug)
                        err += "<br />License File Read Error:" + e2.Message;
                }
            }

            // still running in trial expired or empty license key
            if (string.IsNullOrEmpty(LK))
            {
                // With no key from any source, the part runs as a trial for evaldays days after
                // InstallDate.
                if ((System.DateTime.Now - InstallDate).Days > evaldays)
                {
                    msg = evaldays + " day Evaluation period has expired!";
                }
                else
                {
                    key = 4;
                }
            }
            else

                try
                {
                    // These defaults stay in msg unless a check below succeeds or a later message
                    // replaces them.
                    msg = "Invalid License Key";
                    msg2 = "This license has been blocked. Please contact CyvaLix support for help.";
                    // parse license key / serial number
                    string[] cy = LK.Split('-');
                    // The key must split on '-' into at least six parts with a known prefix; AEMC
                    // keys also need 2 or 3 as the second part. Too few parts or a non-numeric
                    // part throws and is caught below.
                    if ((cy[0] == "AEMC" && (cy[1] == "2" || cy[1] == "3")) || cy[0] == "AEWB")
                    {
                        int c1 = Int32.Parse(cy[2]);
                        int c2 = Int32.Parse(cy[3]);
                        int c3 = Int32.Parse(cy[4]);
                        // Letters 3 and 4 of the prefix become alphabet positions by subtracting
                        // 64 ('A' is 65), so "AEMC" gives 13 and 3, and c4 is 13 * 1000 + 3 =
                        // 13003.
                        int cyL1 = cy[0][2] - 64;
                        int cyL2 = cy[0][3] - 64;
                        int c4 = cyL1 * 1000 + cyL2;
                        // The sixth part must equal this checksum; AEWB keys use only c1 and c2
                        // modulo 99, so c3 and c4 do not affect them.
                        int signature = (c1 + c2 + c3 + c4) % 999;
                        if (cy[0] == "AEWB")
                            signature = (c1 + c2) % 99;
                        if (signature == Int32.Parse(cy[5]))
                        {
                            DateTime k = new DateTime(1951, 10, 17);
                            TimeSpan tk = DateTime.Now - k;
                            int diffFromInit = tk.Days;
                            // The key is valid while the number of days since the fixed start date
                            // does not exceed c2.
                            if (diffFromInit <= c2)
                            {
                                msg = "";
                                key = 4;
                                // A third number of 11 marks an evaluation key; the remaining days
                                // are reported through msg even though the key is accepted.
                                if (c3 == 11)
                                {
                                    msg = "Evaluation copy:" + (c2 - diffFromInit) + " days left";
                                }
                            }
                            else
                            {
                                msg = "Trial license has expired!";
                            }
                        }
                    }
                }
                catch
                {
                    // Any parse or index error replaces the earlier message with a generic one,
                    // and key stays 0.
                    msg = "License Key Error";
                }

            // A zero key means no check passed, so the latest message is added to err.
            if (key == 0)
            {
                err += "<br />" + msg;
                return false;
            }
            else
                return true;
        }
    }

}
