// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll), which cannot run here.
// Sites, webs, users and permissions come from a farm file (XML) loaded by SPFarmFile; changes are
// saved back to that file, as SharePoint keeps them in its content database.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>The farm file: &lt;farm&gt; with &lt;user id login name/&gt; and &lt;site url admins&gt;&lt;web url deny&gt;&lt;list …/&gt;&lt;/web&gt;&lt;/site&gt;.</summary>
    public class SPFarmFile
    {
        public static SPFarmFile Current { get; private set; }
        private readonly string path;
        internal XDocument Document { get; }

        private SPFarmFile(string path)
        {
            this.path = path;
            Document = XDocument.Load(path);
        }

        public static SPFarmFile Load(string path)
        {
            return Current = new SPFarmFile(path);
        }

        internal void Save()
        {
            lock (this) Document.Save(path);
        }

        internal IEnumerable<SPUser> Users
        {
            get { return Document.Root.Elements("user").Select(u => new SPUser(u)); }
        }

        internal SPUser UserByLogin(string login)
        {
            return Users.FirstOrDefault(u => string.Equals(u.LoginName, login, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class SPUser
    {
        internal SPUser(XElement element)
        {
            ID = (int)element.Attribute("id");
            LoginName = (string)element.Attribute("login");
            Name = (string)element.Attribute("name");
        }

        internal SPUser(string login)
        {
            LoginName = Name = login;
        }

        internal int ID { get; }
        public string Name { get; }
        public string LoginName { get; }
    }

    [Flags]
    public enum SPBasePermissions : ulong
    {
        EmptyMask = 0,
        ViewListItems = 0x1,
        ViewPages = 0x20000,
        FullMask = 0x7FFFFFFFFFFFFFFF
    }

    /// <summary>A web, list or item: every known user has full rights unless its login is in the
    /// deny attribute of this object or of one that it inherits from.</summary>
    public abstract class SPSecurableObject
    {
        internal abstract XElement SecurityElement { get; }

        public SPBasePermissions GetUserEffectivePermissions(string userName)
        {
            SPUser user = SPFarmFile.Current.UserByLogin(userName);
            if (user == null && userName != SPSecurity.SystemAccount) return SPBasePermissions.EmptyMask;
            for (XElement e = SecurityElement; e != null; e = e.Parent)
            {
                if (HasLogin((string)e.Attribute("deny"), userName))
                    return SPBasePermissions.EmptyMask;
            }
            return SPBasePermissions.FullMask;
        }

        /// <summary>Whether a comma-separated list of logins holds this one.</summary>
        internal static bool HasLogin(string logins, string login)
        {
            return (logins ?? "").Split(',').Any(l => string.Equals(l.Trim(), login, StringComparison.OrdinalIgnoreCase));
        }

        public bool DoesUserHavePermissions(SPUser user, SPBasePermissions permissionMask)
        {
            return (GetUserEffectivePermissions(user.LoginName) & permissionMask) == permissionMask;
        }
    }

    public static class SPSecurity
    {
        internal const string SystemAccount = "SHAREPOINT\\system";
        [ThreadStatic] internal static bool Elevated;

        public delegate void CodeToRunElevated();

        /// <summary>Sites opened inside the code run as the system account.</summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            bool was = Elevated;
            Elevated = true;
            try { secureCode(); }
            finally { Elevated = was; }
        }
    }

    public class SPSite : IDisposable
    {
        internal XElement Element { get; }
        internal SPUser User { get; }

        /// <summary>The site collection whose URL starts the given one; none throws, as SharePoint does.</summary>
        public SPSite(string requestUrl)
        {
            string url = (requestUrl ?? "").TrimEnd('/');
            Element = SPFarmFile.Current.Document.Root.Elements("site")
                .Where(s => SPWeb.UrlStarts(url, (string)s.Attribute("url")))
                .OrderByDescending(s => ((string)s.Attribute("url")).Length).FirstOrDefault();
            if (Element == null)
                throw new System.IO.FileNotFoundException("The site " + requestUrl + " could not be found.");
            RequestUrl = url;
            SPContext context = SPContext.Current;
            User = SPSecurity.Elevated ? new SPUser(SPSecurity.SystemAccount)
                : context != null ? context.Web.CurrentUser : null;
        }

        internal SPSite(SPSite site, SPUser user)
        {
            Element = site.Element;
            RequestUrl = site.RequestUrl;
            User = user;
        }

        private string RequestUrl { get; }

        /// <summary>The web that the URL given to the constructor names.</summary>
        public SPWeb OpenWeb()
        {
            XElement web = Element.Descendants("web").Where(w => SPWeb.UrlStarts(RequestUrl, (string)w.Attribute("url")))
                .OrderByDescending(w => ((string)w.Attribute("url")).Length).First();
            return new SPWeb(this, web);
        }

        public IEnumerable<SPWeb> AllWebs
        {
            get { return Element.Descendants("web").Select(w => new SPWeb(this, w)).ToList(); }
        }

        public void Dispose()
        {
        }
    }

    public class SPWeb : SPSecurableObject, IDisposable
    {
        internal XElement Element { get; }

        internal SPWeb(SPSite site, XElement element)
        {
            Site = site;
            Element = element;
        }

        internal static bool UrlStarts(string url, string prefix)
        {
            prefix = prefix.TrimEnd('/');
            return url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && (url.Length == prefix.Length || url[prefix.Length] == '/' || url[prefix.Length] == '?');
        }

        internal override XElement SecurityElement { get { return Element; } }
        internal SPSite Site { get; }

        public string Url { get { return ((string)Element.Attribute("url")).TrimEnd('/'); } }

        public string ServerRelativeUrl
        {
            get { string path = new Uri(Url).AbsolutePath; return path.Length > 1 ? path.TrimEnd('/') : "/"; }
        }

        public SPListCollection Lists { get { return new SPListCollection(this); } }

        public SPUser CurrentUser { get { return Site.User; } }

        /// <summary>Whether the current user's login is in the site's admins attribute.</summary>
        public bool UserIsSiteAdmin
        {
            get { return CurrentUser != null && HasLogin((string)Site.Element.Attribute("admins"), CurrentUser.LoginName); }
        }

        public bool AllowUnsafeUpdates { get; set; }

        public void Update()
        {
            SPFarmFile.Current.Save();
        }

        public WebPartPages.SPLimitedWebPartManager GetLimitedWebPartManager(string pageUrl, System.Web.UI.WebControls.WebParts.PersonalizationScope scope)
        {
            return new WebPartPages.SPLimitedWebPartManager(this, pageUrl);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>The request's web and site; the page host sets it for each request.</summary>
    public class SPContext
    {
        private const string Key = "Microsoft.SharePoint.SPContext";
        [ThreadStatic] private static SPContext current;

        private SPContext(SPWeb web)
        {
            Web = web;
        }

        public static SPContext Current
        {
            get { return HttpContext.Current != null ? HttpContext.Current.Items[Key] as SPContext : current; }
            set { if (HttpContext.Current != null) HttpContext.Current.Items[Key] = value; else current = value; }
        }

        public SPWeb Web { get; }
        public SPSite Site { get { return Web.Site; } }

        /// <summary>The web that a request's path names on the farm's host, opened for the user
        /// with that login (none: anonymous).</summary>
        public static SPContext Open(string path, string login)
        {
            string url = new Uri((string)SPFarmFile.Current.Document.Root.Element("site").Attribute("url")).GetLeftPart(UriPartial.Authority) + path.TrimEnd('/');
            SPUser user = string.IsNullOrEmpty(login) ? null : SPFarmFile.Current.UserByLogin(login) ?? new SPUser(login);
            return new SPContext(new SPSite(new SPSite(url), user).OpenWeb());
        }
    }
}
