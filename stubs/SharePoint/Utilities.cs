// Stand-in for SharePoint's utility, web-control and web-part-page classes (Microsoft.SharePoint.dll),
// and for the two web-part types that Mono's System.Web lacks.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPHttpUtility
    {
        public static string HtmlEncode(string value)
        {
            return HttpUtility.HtmlEncode(value);
        }
    }

    public static class SPEncode
    {
        public static string HtmlEncode(string value)
        {
            return HttpUtility.HtmlEncode(value);
        }
    }

    public static class SPUrlUtility
    {
        public static string CombineUrl(string baseUrlPath, string additionalNodes)
        {
            return baseUrlPath.TrimEnd('/') + "/" + additionalNodes.TrimStart('/');
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public static class CssRegistration
    {
        /// <summary>Links the stylesheet of that name in the layouts folder into the current page, once.</summary>
        public static void Register(string name, bool after)
        {
            Page page = HttpContext.Current.Handler as Page;
            if (page == null || page.Header == null || page.Items["css:" + name] != null) return;
            page.Items["css:" + name] = name;
            HtmlLink link = new HtmlLink { Href = "/_layouts/" + name };
            link.Attributes["rel"] = "stylesheet";
            link.Attributes["type"] = "text/css";
            page.Header.Controls.Add(link);
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>The web-part page that the host serves at every web: &lt;page&gt;&lt;part type id&gt;&lt;property name&gt;value…
    /// A part's [Personalizable] properties are saved back to it, as SharePoint keeps them in its content database.</summary>
    public class SPWebPartPageFile
    {
        public static SPWebPartPageFile Current { get; private set; }
        private readonly string path;
        private readonly XDocument document;

        private SPWebPartPageFile(string path)
        {
            this.path = path;
            document = XDocument.Load(path);
        }

        public static SPWebPartPageFile Load(string path)
        {
            return Current = new SPWebPartPageFile(path);
        }

        /// <summary>New instances of the page's parts, each with its ID and stored property values.</summary>
        public List<WebPart> CreateParts()
        {
            List<WebPart> parts = new List<WebPart>();
            foreach (XElement element in document.Root.Elements("part"))
            {
                WebPart part = (WebPart)Activator.CreateInstance(Type.GetType((string)element.Attribute("type"), true));
                part.ID = (string)element.Attribute("id");
                foreach (XElement property in element.Elements("property"))
                {
                    PropertyInfo info = part.GetType().GetProperty((string)property.Attribute("name"));
                    info.SetValue(part, TypeDescriptor.GetConverter(info.PropertyType).ConvertFromInvariantString(property.Value));
                }
                parts.Add(part);
            }
            return parts;
        }

        /// <summary>Stores every [Personalizable] property of the part with that ID, and its Title, which
        /// .NET's WebPart marks so and Mono's does not.</summary>
        public void SavePart(WebPart part)
        {
            XElement element = document.Root.Elements("part").First(p => (string)p.Attribute("id") == part.ID);
            foreach (PropertyInfo info in part.GetType().GetProperties().Where(p => p.IsDefined(typeof(PersonalizableAttribute), true) || p.Name == "Title"))
            {
                element.Elements("property").Where(p => (string)p.Attribute("name") == info.Name).Remove();
                object value = info.GetValue(part);
                if (value != null)
                    element.Add(new XElement("property", new XAttribute("name", info.Name),
                        TypeDescriptor.GetConverter(info.PropertyType).ConvertToInvariantString(value)));
            }
            lock (this) document.Save(path);
        }
    }

    public class SPLimitedWebPartManager : IDisposable
    {
        internal SPLimitedWebPartManager(SPWeb web, string pageUrl)
        {
            Web = web;
            WebParts = SPWebPartPageFile.Current.CreateParts();
        }

        public SPWeb Web { get; }
        public List<WebPart> WebParts { get; }

        public void SaveChanges(WebPart webPart)
        {
            SPWebPartPageFile.Current.SavePart(webPart);
        }

        public void Dispose()
        {
        }
    }
}

namespace System.Web.UI.WebControls.WebParts
{
    /// <summary>Mono's System.Web has no WebPartManager: this one only registers itself with its page.</summary>
    public class WebPartManager : Control
    {
        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            return page.Items[typeof(WebPartManager)] as WebPartManager;
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Page.Items[typeof(WebPartManager)] = this;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ConnectionConsumerAttribute : Attribute
    {
        public ConnectionConsumerAttribute(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }
    }
}
