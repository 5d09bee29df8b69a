// Stand-in for SharePoint's lists, views, queries and items (Microsoft.SharePoint.dll). A list is a
// <list id title template url anonymous deny> element of the farm file holding <field>, <view> and
// <item> elements; an item keeps each value in the attribute named by the field's internal name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPBaseType
    {
        GenericList = 0,
        DocumentLibrary = 1
    }

    public enum SPListTemplateType
    {
        GenericList = 100,
        DocumentLibrary = 101,
        Events = 106
    }

    public static class SPBuiltInFieldId
    {
        public static readonly Guid EncodedAbsUrl = new Guid("7177cfc7-f399-4d4d-905d-37dd51bc90bf");
        internal static readonly Guid ID = new Guid("1d22ea11-1e32-424e-89ab-9fedbadb6ce1");
        internal static readonly Guid Title = new Guid("fa564e0f-0c70-4ab9-b863-0177e6ddd247");
    }

    public class SPListCollection : IEnumerable<SPList>
    {
        private readonly SPWeb web;

        internal SPListCollection(SPWeb web)
        {
            this.web = web;
        }

        private IEnumerable<SPList> All
        {
            get { return web.Element.Elements("list").Select(l => new SPList(web, l)); }
        }

        public SPList this[string strListName]
        {
            get
            {
                return TryGetList(strListName) ?? throw new ArgumentException("List '" + strListName + "' does not exist at site with URL '" + web.Url + "'.");
            }
        }

        /// <summary>By title; null when no list has it.</summary>
        public SPList TryGetList(string listTitle)
        {
            return All.FirstOrDefault(l => string.Equals(l.Title, listTitle, StringComparison.OrdinalIgnoreCase));
        }

        public SPList this[Guid uniqueID]
        {
            get { return All.FirstOrDefault(l => l.ID == uniqueID) ?? throw new ArgumentException("List does not exist: " + uniqueID); }
        }

        public SPList this[int iIndex]
        {
            get { return All.ElementAt(iIndex); }
        }

        public SPList GetList(Guid uniqueID, bool fetchRootFolder)
        {
            return this[uniqueID];
        }

        /// <summary>A new list holds the ID and Title fields and an "All Items" view.</summary>
        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            Guid id = Guid.NewGuid();
            web.Element.Add(new XElement("list", new XAttribute("id", id), new XAttribute("title", title),
                new XAttribute("description", description), new XAttribute("template", (int)templateType),
                new XElement("view", new XAttribute("title", "All Items"))));
            SPFarmFile.Current.Save();
            return id;
        }

        public IEnumerator<SPList> GetEnumerator()
        {
            return All.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPList : SPSecurableObject
    {
        internal XElement Element { get; }
        internal SPWeb ParentWeb { get; }

        internal SPList(SPWeb web, XElement element)
        {
            ParentWeb = web;
            Element = element;
        }

        internal override XElement SecurityElement { get { return Element; } }

        public Guid ID { get { return (Guid)Element.Attribute("id"); } }
        public string Title { get { return (string)Element.Attribute("title"); } }
        public SPListTemplateType BaseTemplate { get { return (SPListTemplateType)((int?)Element.Attribute("template") ?? 100); } }

        public SPBaseType BaseType
        {
            get { return BaseTemplate == SPListTemplateType.DocumentLibrary ? SPBaseType.DocumentLibrary : SPBaseType.GenericList; }
        }

        /// <summary>Server-relative URL of the list's root folder: Lists/Title for lists, Title for libraries.</summary>
        internal string RootFolderUrl
        {
            get
            {
                string name = (string)Element.Attribute("url") ?? Title.Replace(" ", "");
                string web = ParentWeb.ServerRelativeUrl.TrimEnd('/');
                return web + (BaseType == SPBaseType.DocumentLibrary ? "/" : "/Lists/") + name;
            }
        }

        /// <summary>The root folder's URL part after the web's URL.</summary>
        internal string RootFolderWebRelativeUrl
        {
            get { return RootFolderUrl.Substring(ParentWeb.ServerRelativeUrl.TrimEnd('/').Length); }
        }

        public string DefaultDisplayFormUrl
        {
            get { return RootFolderUrl + (BaseType == SPBaseType.DocumentLibrary ? "/Forms" : "") + "/DispForm.aspx"; }
        }

        public string DefaultEditFormUrl
        {
            get { return RootFolderUrl + (BaseType == SPBaseType.DocumentLibrary ? "/Forms" : "") + "/EditForm.aspx"; }
        }

        public SPBasePermissions AnonymousPermMask64
        {
            get
            {
                string mask = (string)Element.Attribute("anonymous");
                return string.IsNullOrEmpty(mask) ? SPBasePermissions.EmptyMask : (SPBasePermissions)Enum.Parse(typeof(SPBasePermissions), mask);
            }
        }

        public SPFieldCollection Fields { get { return new SPFieldCollection(this); } }

        public SPViewCollection Views { get { return new SPViewCollection(this); } }

        public SPListItemCollection Items
        {
            get { return new SPListItemCollection(this, Element.Elements("item").Select(i => new SPListItem(this, i))); }
        }

        /// <summary>
        /// This stub applies only the view's Where element. SharePoint also applies the view's
        /// OrderBy and row limit, so items here keep the order they are stored in.
        /// </summary>
        public SPListItemCollection GetItems(SPView view)
        {
            return Filter(view.Element.Element("Where"));
        }

        /// <summary>
        /// Only the Where element of the query text is used. Any OrderBy in the query is ignored in
        /// this stub, whereas SharePoint sorts the items by it.
        /// </summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            return Filter(XElement.Parse("<Query>" + query.Query + "</Query>").Element("Where"));
        }

        private SPListItemCollection Filter(XElement where)
        {
            return new SPListItemCollection(this, Items.Where(item => where == null || Caml.Matches(where.Elements().Single(), item)));
        }

        public SPListItem GetItemById(int id)
        {
            return Items.FirstOrDefault(i => i.ID == id) ?? throw new ArgumentException("Item does not exist: " + id);
        }

        /// <summary>The item joins the list when it is updated.</summary>
        public SPListItem AddItem()
        {
            return new SPListItem(this, new XElement("item"));
        }
    }

    /// <summary>The CAML that views and queries hold: Eq, And and Or on field internal names.</summary>
    internal static class Caml
    {
        internal static bool Matches(XElement node, SPListItem item)
        {
            switch (node.Name.LocalName)
            {
                case "And": return node.Elements().All(n => Matches(n, item));
                case "Or": return node.Elements().Any(n => Matches(n, item));
                case "Eq":
                    string name = (string)node.Element("FieldRef").Attribute("Name");
                    string value = (string)node.Element("Value");
                    string stored = Convert.ToString(item.Fields.GetFieldByInternalName(name) != null ? item[name] : null, CultureInfo.InvariantCulture);
                    // Lookups and users are stored as "3;#Name" and compared by their value.
                    return stored == value || (stored != null && stored.EndsWith(";#" + value) && stored.IndexOf(";#") == stored.LastIndexOf(";#"));
                // This stub understands only Eq, And and Or, compared as plain text. Any other
                // element throws here, where SharePoint supports operators such as Neq, Gt, Lt,
                // Contains and IsNull.
                default: throw new NotSupportedException("CAML element " + node.Name.LocalName);
            }
        }
    }

    public class SPView
    {
        internal XElement Element { get; }

        internal SPView(XElement element)
        {
            Element = element;
        }

        public string Title { get { return (string)Element.Attribute("title"); } }
    }

    public class SPViewCollection : IEnumerable<SPView>
    {
        private readonly SPList list;

        internal SPViewCollection(SPList list)
        {
            this.list = list;
        }

        public SPView this[string strDisplayName]
        {
            get
            {
                return this.FirstOrDefault(v => string.Equals(v.Title, strDisplayName, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException("View '" + strDisplayName + "' does not exist.");
            }
        }

        public IEnumerator<SPView> GetEnumerator()
        {
            return list.Element.Elements("view").Select(v => new SPView(v)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPQuery
    {
        public string Query { get; set; }
    }

    public class SPListItemCollection : IEnumerable<SPListItem>
    {
        private readonly SPList list;
        private readonly List<SPListItem> items;

        internal SPListItemCollection(SPList list, IEnumerable<SPListItem> items)
        {
            this.list = list;
            this.items = items.ToList();
        }

        public int Count { get { return items.Count; } }

        public SPListItem this[int index] { get { return items[index]; } }

        /// <summary>One column per field internal name, ID as int; null for an empty collection.</summary>
        public DataTable GetDataTable()
        {
            if (items.Count == 0) return null;
            DataTable table = new DataTable();
            foreach (SPField field in list.Fields)
                table.Columns.Add(field.InternalName, field.InternalName == "ID" ? typeof(int) : typeof(string));
            foreach (SPListItem item in items)
            {
                DataRow row = table.NewRow();
                foreach (SPField field in list.Fields)
                    row[field.InternalName] = item[field.Id] ?? DBNull.Value;
                table.Rows.Add(row);
            }
            return table;
        }

        public IEnumerator<SPListItem> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPAttachmentCollection : IEnumerable
    {
        private readonly SPListItem item;

        internal SPAttachmentCollection(SPListItem item)
        {
            this.item = item;
        }

        public string UrlPrefix
        {
            get { return item.ParentList.ParentWeb.Url + item.ParentList.RootFolderWebRelativeUrl + "/Attachments/" + item.ID + "/"; }
        }

        public IEnumerator GetEnumerator()
        {
            return item.Element.Elements("attachment").Select(a => (string)a.Attribute("name")).GetEnumerator();
        }
    }

    public class SPListItem : SPSecurableObject
    {
        internal XElement Element { get; }
        internal SPList ParentList { get; }

        internal SPListItem(SPList list, XElement element)
        {
            ParentList = list;
            Element = element;
        }

        internal override XElement SecurityElement { get { return Element.Parent == null ? ParentList.Element : Element; } }

        public int ID { get { return (int?)Element.Attribute("ID") ?? 0; } }

        /// <summary>A document's file name; for a list item, its title.</summary>
        public string Name { get { return (string)Element.Attribute("FileLeafRef") ?? (string)Element.Attribute("Title"); } }

        public SPFieldCollection Fields { get { return ParentList.Fields; } }

        public SPAttachmentCollection Attachments { get { return new SPAttachmentCollection(this); } }

        public object this[Guid fieldId]
        {
            get
            {
                if (fieldId == SPBuiltInFieldId.EncodedAbsUrl)
                    return ParentList.ParentWeb.Url + Uri.EscapeUriString(ParentList.RootFolderWebRelativeUrl + "/" + Name);
                return Get(Fields[fieldId]);
            }
            set { Set(Fields[fieldId], value); }
        }

        public object this[int index]
        {
            get { return Get(Fields[index]); }
            set { Set(Fields[index], value); }
        }

        /// <summary>A display or an internal name; one that no field has throws.</summary>
        public object this[string fieldName]
        {
            get { return Get(Fields[fieldName] ?? Fields.GetFieldByInternalName(fieldName)); }
            set { Set(Fields[fieldName] ?? Fields.GetFieldByInternalName(fieldName), value); }
        }

        private object Get(SPField field)
        {
            if (field == null) throw new ArgumentException("Value does not fall within the expected range.");
            if (field.InternalName == "ID") return ID;
            string value = (string)Element.Attribute(field.InternalName);
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private void Set(SPField field, object value)
        {
            if (field == null) throw new ArgumentException("Value does not fall within the expected range.");
            Element.SetAttributeValue(field.InternalName, value is DateTime ? ((DateTime)value).ToString("s") + "Z" : Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public string GetFormattedValue(string fieldName)
        {
            SPField field = Fields.GetFieldByInternalName(fieldName) ?? Fields[fieldName];
            return field.Format(Convert.ToString(this[fieldName], CultureInfo.InvariantCulture));
        }

        /// <summary>Saves the item; a new one gets the next ID and joins its list.</summary>
        public void Update()
        {
            if (Element.Parent == null)
            {
                int next = ParentList.Element.Elements("item").Select(i => (int)i.Attribute("ID")).DefaultIfEmpty(0).Max() + 1;
                Element.SetAttributeValue("ID", next);
                ParentList.Element.Add(Element);
            }
            SPFarmFile.Current.Save();
        }
    }
}
