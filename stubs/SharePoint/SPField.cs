// Stand-in for SharePoint's fields and field values (Microsoft.SharePoint.dll). A field is a
// <field id title name type multi richtext format lcid> element of a list in the farm file; values
// keep SharePoint's stored forms ("3;#Name", "url, description", ";#a;#b;#", "string;#value").
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPFieldType
    {
        Integer = 1, Text = 2, Note = 3, DateTime = 4, Counter = 5, Choice = 6, Lookup = 7, Boolean = 8,
        Number = 9, Currency = 10, URL = 11, MultiChoice = 15, Calculated = 17, User = 20
    }

    public class SPFieldCollection : IEnumerable<SPField>
    {
        private readonly SPList list;

        internal SPFieldCollection(SPList list)
        {
            this.list = list;
        }

        /// <summary>ID and Title, unless the list declares them, then the list's own fields.</summary>
        private IEnumerable<SPField> All
        {
            get
            {
                IEnumerable<XElement> declared = list.Element.Elements("field");
                var builtIn = new[]
                {
                    new XElement("field", new XAttribute("id", SPBuiltInFieldId.ID), new XAttribute("title", "ID"), new XAttribute("type", "Counter")),
                    new XElement("field", new XAttribute("id", SPBuiltInFieldId.Title), new XAttribute("title", "Title"), new XAttribute("type", "Text"))
                };
                return builtIn.Where(b => !declared.Any(d => (Guid)d.Attribute("id") == (Guid)b.Attribute("id")))
                    .Concat(declared).Select(e => SPField.Create(list, e));
            }
        }

        /// <summary>
        /// An unknown id gives null in this stub, unlike SharePoint, which throws
        /// ArgumentException.
        /// </summary>
        public SPField this[Guid id] { get { return All.FirstOrDefault(f => f.Id == id); } }

        /// <summary>By display name; null when no field has it.</summary>
        public SPField this[string strDisplayName] { get { return All.FirstOrDefault(f => f.Title == strDisplayName); } }

        public SPField this[int iIndex] { get { return All.ElementAt(iIndex); } }

        /// <summary>
        /// An unknown internal name gives null in this stub, unlike SharePoint, which throws
        /// ArgumentException.
        /// </summary>
        public SPField GetFieldByInternalName(string strName)
        {
            return All.FirstOrDefault(f => f.InternalName == strName);
        }

        /// <summary>Returns the new field's internal name.</summary>
        public string Add(string strDisplayName, SPFieldType type, bool bRequired)
        {
            XElement field = new XElement("field", new XAttribute("id", Guid.NewGuid()), new XAttribute("title", strDisplayName),
                new XAttribute("type", type.ToString()), new XAttribute("required", bRequired));
            list.Element.Add(field);
            SPFarmFile.Current.Save();
            return SPField.Create(list, field).InternalName;
        }

        public IEnumerator<SPField> GetEnumerator()
        {
            return All.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPField
    {
        internal XElement Element { get; private set; }
        internal SPList ParentList { get; private set; }

        internal static SPField Create(SPList list, XElement element)
        {
            SPField field;
            switch ((string)element.Attribute("type"))
            {
                case "User": field = new SPFieldUser(); break;
                case "Lookup": field = new SPFieldLookup(); break;
                case "URL": field = new SPFieldUrl(); break;
                case "Calculated": field = new SPFieldCalculated(); break;
                case "Currency": field = new SPFieldCurrency(); break;
                case "DateTime": field = new SPFieldDateTime(); break;
                case "Boolean": field = new SPFieldBoolean(); break;
                // This stub makes a Choice field a SPFieldMultiChoice. SharePoint gives a
                // SPFieldChoice, which derives from SPFieldMultiChoice.
                case "Choice":
                case "MultiChoice": field = new SPFieldMultiChoice(); break;
                case "Note": field = new SPFieldMultiLineText(); break;
                // Text and Number fields come back as a plain SPField in this stub, where
                // SharePoint gives a SPFieldText and a SPFieldNumber.
                default: field = new SPField(); break;
            }
            field.ParentList = list;
            field.Element = element;
            return field;
        }

        public Guid Id { get { return (Guid)Element.Attribute("id"); } }
        public string Title { get { return (string)Element.Attribute("title"); } }

        public string InternalName
        {
            get { return (string)Element.Attribute("name") ?? Title.Replace(" ", "_x0020_"); }
        }

        internal bool Multi { get { return (bool?)Element.Attribute("multi") ?? false; } }

        internal CultureInfo Culture { get { return new CultureInfo((int?)Element.Attribute("lcid") ?? 1033); } }

        /// <summary>The text that SharePoint shows for a stored value.</summary>
        internal virtual string Format(string value)
        {
            return value;
        }
    }

    public class SPFieldLookup : SPField
    {
        /// <summary>"1;#A;#2;#B" shows as "A; B".</summary>
        internal override string Format(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            string[] parts = value.Split(new[] { ";#" }, StringSplitOptions.None);
            return string.Join("; ", parts.Where((p, i) => i % 2 == 1));
        }
    }

    public class SPFieldUser : SPFieldLookup
    {
        /// <summary>A SPFieldUserValueCollection when the field takes several users, else a SPFieldUserValue.</summary>
        public object GetFieldValue(string value)
        {
            if (!Multi) return new SPFieldUserValue(ParentList.ParentWeb, value);
            string[] parts = value.Split(new[] { ";#" }, StringSplitOptions.None);
            SPFieldUserValueCollection users = new SPFieldUserValueCollection();
            for (int i = 0; i + 1 < parts.Length; i += 2)
                users.Add(new SPFieldUserValue(ParentList.ParentWeb, parts[i] + ";#" + parts[i + 1]));
            return users;
        }
    }

    public class SPFieldUserValue
    {
        private readonly int id;

        public SPFieldUserValue(SPWeb web, string fieldValue)
        {
            id = int.Parse(fieldValue.Substring(0, fieldValue.IndexOf(";#")), CultureInfo.InvariantCulture);
            LookupValue = fieldValue.Substring(fieldValue.IndexOf(";#") + 2);
        }

        /// <summary>The stored name: a user's or a group's.</summary>
        public string LookupValue { get; }

        /// <summary>Null for a group, as no user has its id.</summary>
        public SPUser User { get { return SPFarmFile.Current.Users.FirstOrDefault(u => u.ID == id); } }
    }

    public class SPFieldUserValueCollection : List<SPFieldUserValue>
    {
    }

    public class SPFieldUrl : SPField
    {
        public object GetFieldValue(string value)
        {
            return new SPFieldUrlValue(value);
        }
    }

    public class SPFieldUrlValue
    {
        /// <summary>"url, description"; without a description both are the URL.</summary>
        public SPFieldUrlValue(string fieldValue)
        {
            int comma = fieldValue.IndexOf(", ");
            Url = comma < 0 ? fieldValue : fieldValue.Substring(0, comma);
            Description = comma < 0 ? fieldValue : fieldValue.Substring(comma + 2);
        }

        public string Url { get; }
        public string Description { get; }
    }

    public class SPFieldCalculated : SPField
    {
        /// <summary>"float;#12.5" gives "12.5".</summary>
        public string GetFieldValueForEdit(object value)
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            int mark = text.IndexOf(";#");
            return mark < 0 ? text : text.Substring(mark + 2);
        }

        internal override string Format(string value)
        {
            return GetFieldValueForEdit(value);
        }
    }

    public class SPFieldCurrency : SPField
    {
        internal override string Format(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            return double.Parse(value, CultureInfo.InvariantCulture).ToString("C2", Culture);
        }
    }

    public class SPFieldDateTime : SPField
    {
        /// <summary>Stored as ISO 8601; shown as date and time, or the date alone with format="DateOnly".</summary>
        internal override string Format(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            DateTime date = DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            return (string)Element.Attribute("format") == "DateOnly" ? date.ToString("d", Culture) : date.ToString("g", Culture);
        }
    }

    public class SPFieldBoolean : SPField
    {
        public object GetFieldValue(string value)
        {
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }
    }

    public class SPFieldMultiChoice : SPField
    {
        /// <summary>";#a;#b;#" shows as "a; b"; a single choice shows as stored.</summary>
        internal override string Format(string value)
        {
            if (value == null || !value.StartsWith(";#")) return value;
            return string.Join("; ", value.Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries));
        }
    }

    public class SPFieldMultiLineText : SPField
    {
        public bool RichText { get { return (bool?)Element.Attribute("richtext") ?? false; } }
    }
}
