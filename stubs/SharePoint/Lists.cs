// Stand-in for SharePoint: lists, items, fields and field values, read from and written to the farm store.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.SharePoint.StandIn;

namespace Microsoft.SharePoint
{
    /// <summary>Template numbers; 850 (publishing pages) has no name.</summary>
    public enum SPListTemplateType
    {
        DocumentLibrary = 101,
        UserInformation = 112,
    }

    public enum SPFieldType { Integer = 1, Text = 2, Note = 3 }

    public enum SPFileSystemObjectType { File = 0, Folder = 1 }

    public enum PAGETYPE { PAGE_DISPLAYFORM = 4 }

    public static class SPBuiltInFieldId
    {
        public static readonly Guid ID = new Guid("1d22ea11-1e32-424e-89ab-9fedbadb6ce1");
        public static readonly Guid Title = new Guid("fa564e0f-0c70-4ab9-b863-0177e6ddd247");
        public static readonly Guid Created = new Guid("8c06beca-0777-48f7-91c7-6da68bc07b69");
    }

    public class SPQuery
    {
        public string Query { get; set; }
    }

    public class SPListCollection : IEnumerable
    {
        private readonly SPWeb web;
        internal SPListCollection(SPWeb web) { this.web = web; }

        public SPList this[string title]
        {
            get
            {
                var list = web.AllLists().FirstOrDefault(l => l.Title.Equals(title, StringComparison.OrdinalIgnoreCase));
                if (list == null) throw new ArgumentException("List '" + title + "' does not exist at " + web.Url);
                return list;
            }
        }

        public SPList this[Guid id]
        {
            get
            {
                var list = web.AllLists().FirstOrDefault(l => l.ID == id);
                if (list == null) throw new SPException("List " + id + " does not exist at " + web.Url);
                return list;
            }
        }

        public IEnumerator GetEnumerator() { return web.AllLists().ToList().GetEnumerator(); }
    }

    public class SPForm
    {
        public string Url { get; internal set; }
    }

    public class SPFormCollection
    {
        private readonly SPList list;
        internal SPFormCollection(SPList list) { this.list = list; }
        /// <summary>
        /// The page type is ignored, and the display form's URL is always returned.
        /// </summary>
        public SPForm this[PAGETYPE type] { get { return new SPForm { Url = list.RootUrl + (list.IsLibrary ? "/Forms" : "") + "/DispForm.aspx" }; } }
    }

    public class SPList
    {
        internal readonly XElement E;
        internal readonly SPWeb Web;

        internal SPList(SPWeb web, XElement e)
        {
            Web = web;
            E = e;
        }

        public Guid ID { get { return E.Id(); } }
        public string Title { get { return E.Attr("title"); } }
        public SPListTemplateType BaseTemplate { get { return (SPListTemplateType)int.Parse(E.Attr("template") ?? "100"); } }
        public bool EnableVersioning { get { return E.Attr("versioning") == "true"; } }
        internal string RootUrl { get { return E.Attr("url"); } }
        internal bool IsLibrary { get { return BaseTemplate == SPListTemplateType.DocumentLibrary || (int)BaseTemplate == 850; } }
        public string DefaultViewUrl { get { return Web.ServerRelativeUrl + "/" + RootUrl + (IsLibrary ? "/Forms" : "") + "/AllItems.aspx"; } }
        public SPFolder RootFolder { get { return new SPFolder(Web, RootUrl); } }
        public SPFormCollection Forms { get { return new SPFormCollection(this); } }

        internal SPFieldCollection Fields { get { return new SPFieldCollection(this); } }

        /// <summary>Every item and file of the list, in all folders; folders left out.</summary>
        public SPListItemCollection Items
        {
            get { return new SPListItemCollection(this, E.Elements("item").Where(i => i.Attr("type") != "Folder")); }
        }

        /// <summary>Evaluates a CAML Where/Eq on a field or on ContentType; anything else finds nothing.</summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            XElement eq;
            try
            {
                eq = XElement.Parse("<Query>" + query.Query + "</Query>").Element("Where").Element("Eq");
            }
            catch (Exception)
            {
                return new SPListItemCollection(this, Enumerable.Empty<XElement>());
            }
            var field = eq.Element("FieldRef").Attr("Name");
            var value = eq.Element("Value").Value;
            return new SPListItemCollection(this, E.Elements("item").Where(i =>
            {
                if (field == "ContentType")
                    return value == new Dictionary<string, string> { { "Folder", "Folder" }, { "File", "Document" } }
                        .Where(p => p.Key == i.Attr("type")).Select(p => p.Value).DefaultIfEmpty("Item").First();
                var v = new SPListItem(this, i)[field];
                return v != null && string.Equals(Convert.ToString(v, CultureInfo.InvariantCulture), value);
            }));
        }

        public SPListItem GetItemById(int id)
        {
            var e = E.Elements("item").FirstOrDefault(i => i.Attr("id") == id.ToString(CultureInfo.InvariantCulture));
            if (e == null) throw new ArgumentException("Item " + id + " does not exist in " + Title);
            return new SPListItem(this, e);
        }

        public void Update()
        {
            FarmStore.Save();
        }
    }

    public class SPListItemCollection : ICollection
    {
        private readonly SPList list;
        private readonly List<SPListItem> items;

        internal SPListItemCollection(SPList list, IEnumerable<XElement> items)
        {
            this.list = list;
            this.items = items.Select(i => new SPListItem(list, i)).ToList();
        }

        public int Count { get { return items.Count; } }
        public SPListItem this[int index] { get { return items[index]; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }
        public object SyncRoot { get { return this; } }
        public bool IsSynchronized { get { return false; } }

        public SPListItem Add()
        {
            return Add(string.Empty, SPFileSystemObjectType.File, null, "Item");
        }

        public SPListItem Add(string folderUrl, SPFileSystemObjectType underlyingObjectType)
        {
            return Add(folderUrl, underlyingObjectType, null);
        }

        public SPListItem Add(string folderUrl, SPFileSystemObjectType underlyingObjectType, string leafName)
        {
            return Add(folderUrl, underlyingObjectType, leafName, underlyingObjectType.ToString());
        }

        /// <summary>A new item, stored on its first Update.</summary>
        private SPListItem Add(string folderUrl, SPFileSystemObjectType type, string leafName, string kind)
        {
            var folder = string.IsNullOrEmpty(folderUrl) ? string.Empty : list.Web.Relative(folderUrl);
            folder = FarmStore.IsUnder(folder, list.RootUrl) ? folder.Substring(list.RootUrl.Length).Trim('/') : folder;
            var e = new XElement("item", new XAttribute("type", kind), new XAttribute("folder", folder));
            if (leafName != null) e.SetAttributeValue("name", leafName);
            return new SPListItem(list, e);
        }
    }

    public class SPListItem : SPSecurableObject
    {
        internal readonly XElement E;
        private readonly SPList list;

        internal SPListItem(SPList list, XElement e)
        {
            this.list = list;
            E = e;
        }

        public int ID { get { return int.Parse(E.Attr("id") ?? "0", CultureInfo.InvariantCulture); } }
        public string Title { get { return (string)this["Title"]; } }
        public Guid UniqueId { get { return new Guid(E.Attr("uid") ?? Guid.Empty.ToString()); } }
        public SPWeb Web { get { return list.Web; } }
        public SPList ParentList { get { return list; } }
        public SPFieldCollection Fields { get { return list.Fields; } }
        /// <summary>
        /// This stub always returns an empty collection. In SharePoint, ListItems is the collection
        /// the item belongs to.
        /// </summary>
        public SPListItemCollection ListItems { get { return new SPListItemCollection(list, Enumerable.Empty<XElement>()); } }
        public SPFileLevel Level { get { return (SPFileLevel)Enum.Parse(typeof(SPFileLevel), E.Attr("level") ?? "Published"); } }

        internal string Kind { get { return E.Attr("type"); } }
        internal string LeafName { get { return E.Attr("name") ?? ID.ToString(CultureInfo.InvariantCulture); } }
        internal string FolderUrl { get { return FarmStore.Join(list.RootUrl, E.Attr("folder")); } }

        public string Url { get { return FarmStore.Join(FolderUrl, Kind == "Item" ? ID + "_.000" : LeafName); } }
        public SPFile File { get { return Kind == "File" ? new SPFile(list.Web, E, list) : null; } }
        public SPFolder Folder { get { return Kind == "Folder" ? new SPFolder(list.Web, Url) : null; } }

        public object this[string fieldName]
        {
            get { return Read(Fields.Find(fieldName, true)); }
            set { Write(Fields.Find(fieldName, true), value); }
        }

        public object this[Guid fieldId]
        {
            get
            {
                if (fieldId == SPBuiltInFieldId.ID) return ID;
                if (fieldId == SPBuiltInFieldId.Created) return FarmStore.Time(E.Attr("created")).ToLocalTime();
                return Read(Fields.Cast<SPField>().First(f => f.Id == fieldId));
            }
            set { Write(Fields.Cast<SPField>().First(f => f.Id == fieldId), value); }
        }

        /// <summary>The stored text read as the field's type; text that the type cannot read throws.</summary>
        private object Read(SPField field)
        {
            var v = E.Elements("v").FirstOrDefault(x => x.Attr("n") == field.InternalName);
            if (v == null) return null;
            switch (field.TypeAsString)
            {
                case "Integer": return int.Parse(v.Value, CultureInfo.InvariantCulture);
                case "Number": return double.Parse(v.Value, CultureInfo.InvariantCulture);
                case "DateTime": return FarmStore.Time(v.Value);
                default: return v.Value;
            }
        }

        private void Write(SPField field, object value)
        {
            lock (FarmStore.Sync)
            {
                E.Elements("v").Where(x => x.Attr("n") == field.InternalName).Remove();
                if (value != null)
                    E.Add(new XElement("v", new XAttribute("n", field.InternalName), value is DateTime ? FarmStore.Time((DateTime)value) : Convert.ToString(value, CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>Saves the item, adding it to its list first when it is new.</summary>
        public void Update()
        {
            FarmStore.Write(() =>
            {
                if (E.Parent != null) return;
                var ids = list.E.Elements("item").Select(i => int.Parse(i.Attr("id"), CultureInfo.InvariantCulture));
                E.SetAttributeValue("id", ids.DefaultIfEmpty(0).Max() + 1);
                E.SetAttributeValue("uid", Guid.NewGuid());
                E.SetAttributeValue("created", FarmStore.Time(DateTime.UtcNow));
                if (Kind == "Folder" && Title == null) Write(Fields.Find("Title", true), LeafName);
                list.E.Add(E);
            });
        }

        /// <summary>
        /// Both overloads only call Update, and the version flag is ignored in this stub.
        /// </summary>
        public void SystemUpdate() { Update(); }
        public void SystemUpdate(bool incrementListItemVersion) { Update(); }
    }

    public class SPFieldCollection : IEnumerable
    {
        private readonly List<SPField> fields;

        internal SPFieldCollection(SPList list)
        {
            fields = new[] { new XElement("field", new XAttribute("name", "Title"), new XAttribute("title", "Title"), new XAttribute("type", "Text"), new XAttribute("id", SPBuiltInFieldId.Title)) }
                .Concat(list.E.Elements("field")).Select(SPField.Create).ToList();
        }

        internal SPField Find(string name, bool byTitle)
        {
            var field = fields.FirstOrDefault(f => f.InternalName == name) ?? (byTitle ? fields.FirstOrDefault(f => f.Title == name) : null);
            if (field == null) throw new ArgumentException("Field '" + name + "' does not exist");
            return field;
        }

        public SPField GetFieldByInternalName(string strName) { return Find(strName, false); }
        public bool ContainsField(string fieldName) { return fields.Any(f => f.InternalName == fieldName || f.Title == fieldName); }
        public IEnumerator GetEnumerator() { return fields.GetEnumerator(); }
    }

    public class SPField
    {
        internal XElement E;

        internal static SPField Create(XElement e)
        {
            SPField field;
            switch (e.Attr("type"))
            {
                case "Note": field = new SPFieldMultiLineText(); break;
                case "Lookup": field = new SPFieldLookup(); break;
                case "User": field = new SPFieldUser(); break;
                default: field = new SPField(); break;
            }
            field.E = e;
            return field;
        }

        public Guid Id { get { return E.Attr("id") == null ? GuidFromName(InternalName) : E.Id(); } }
        internal string InternalName { get { return E.Attr("name"); } }
        public string Title { get { return E.Attr("title") ?? InternalName; } }
        public string TypeAsString { get { return E.Attr("type"); } }

        private static Guid GuidFromName(string name)
        {
            var bytes = new byte[16];
            var text = System.Text.Encoding.UTF8.GetBytes(name);
            for (int i = 0; i < text.Length; i++) bytes[i % 16] ^= text[i];
            return new Guid(bytes);
        }
    }

    public class SPFieldMultiLineText : SPField
    {
        public bool RichText { get { return E.Attr("richText") == "true"; } }
    }

    public class SPFieldLookup : SPField
    {
        public string LookupField { get { return E.Attr("lookupField"); } }
        public string LookupList { get { return E.Attr("lookupList"); } }
    }

    public class SPFieldUser : SPField
    {
        public object GetFieldValue(string value) { return new SPFieldUserValue(null, value); }
    }

    /// <summary>"id;#value".</summary>
    public class SPFieldLookupValue
    {
        public SPFieldLookupValue(int lookupId, string lookupValue)
        {
            LookupId = lookupId;
            LookupValue = lookupValue;
        }

        public SPFieldLookupValue(string fieldValue)
        {
            var parts = Regex.Split(fieldValue, ";#");
            LookupId = int.Parse(parts[0], CultureInfo.InvariantCulture);
            LookupValue = parts.Length > 1 ? parts[1] : null;
        }

        /// <summary>
        /// LookupId is private in this stub, while SharePoint exposes it as a public read-only
        /// property.
        /// </summary>
        private int LookupId { get; set; }
        public string LookupValue { get; private set; }
        public override string ToString() { return LookupId + ";#" + LookupValue; }
    }

    public class SPFieldUserValue : SPFieldLookupValue
    {
        public SPFieldUserValue(SPWeb web, string fieldValue) : base(fieldValue) { }
        /// <summary>
        /// Always a new, empty SPUser, whatever the value, unlike SharePoint, which looks the user
        /// up in the web by the lookup id.
        /// </summary>
        public SPUser User { get { return new SPUser(); } }
    }

    /// <summary>"url, description".</summary>
    public class SPFieldUrlValue
    {
        public SPFieldUrlValue(string fieldValue)
        {
            var i = fieldValue.IndexOf(", ", StringComparison.Ordinal);
            Url = i < 0 ? fieldValue : fieldValue.Substring(0, i);
            Description = i < 0 ? null : fieldValue.Substring(i + 2);
        }

        public string Url { get; set; }
        /// <summary>
        /// Description is private in this stub, while SharePoint exposes it as a public property.
        /// </summary>
        private string Description { get; set; }
        public override string ToString() { return Description == null ? Url : Url + ", " + Description; }
    }
}
