// Stand-in for SharePoint: folders and files (content, check-out, publishing level), in the farm store.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using Microsoft.SharePoint.StandIn;
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// SharePoint also has a Checkout level, which this stub never gives.
    /// </summary>
    public enum SPFileLevel { Published = 1, Draft = 2 }

    public class SPFolder
    {
        private readonly SPWeb web;

        internal SPFolder(SPWeb web, string url)
        {
            this.web = web;
            Url = url;
        }

        /// <summary>Relative to the web.</summary>
        public string Url { get; private set; }
        public string ServerRelativeUrl { get { return web.ServerRelativeUrl + "/" + Url; } }
        public SPWeb ParentWeb { get { return web; } }
        public Guid ParentListId { get { return List == null ? Guid.Empty : List.ID; } }

        internal SPList List
        {
            get { return web.ListAt(Url); }
        }

        public SPFileCollection Files
        {
            get { return new SPFileCollection(this, web.AllFiles().Where(f => FarmStore.Dir(f.Url).Equals(Url, StringComparison.OrdinalIgnoreCase)).ToList()); }
        }

        /// <summary>Every folder that holds a file, a list's root folder, a folder item or a stored folder, one level down.</summary>
        public SPFolderCollection SubFolders
        {
            get
            {
                var all = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Action<string> add = u => { for (; u.Length > 0; u = FarmStore.Dir(u)) all.Add(u); };
                foreach (var f in web.AllFiles()) add(FarmStore.Dir(f.Url));
                foreach (var l in web.AllLists())
                {
                    add(l.RootUrl);
                    foreach (var i in l.E.Elements("item").Where(i => i.Attr("type") == "Folder")) add(new SPListItem(l, i).Url);
                }
                foreach (var f in web.E.Elements("folder")) add(f.Attr("url"));
                return new SPFolderCollection(this, all.Where(u => FarmStore.Dir(u).Equals(Url, StringComparison.OrdinalIgnoreCase) && !u.Equals(Url, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(u => u).Select(u => new SPFolder(web, u)).ToList());
            }
        }

        internal SPFile AddFile(string name, byte[] content)
        {
            var url = FarmStore.Join(Url, name);
            var existing = web.GetFile(url);
            var list = List;
            if (existing == null)
            {
                if (list == null)
                {
                    var e = new XElement("file", new XAttribute("url", url));
                    FarmStore.Write(() => web.E.Add(e));
                    existing = new SPFile(web, e, null);
                }
                else
                {
                    var item = list.Items.Add(ServerRelativeUrl, SPFileSystemObjectType.File, name);
                    item.Update();
                    existing = item.File;
                }
            }
            existing.SaveBinary(content);
            return existing;
        }

        internal SPFolder AddFolder(string name)
        {
            var url = FarmStore.Join(Url, name);
            var list = List;
            if (list == null)
                FarmStore.Write(() => web.E.Add(new XElement("folder", new XAttribute("url", url))));
            else
                list.Items.Add(ServerRelativeUrl, SPFileSystemObjectType.Folder, name).Update();
            return new SPFolder(web, url);
        }
    }

    public class SPFolderCollection : IEnumerable
    {
        private readonly SPFolder parent;
        private readonly List<SPFolder> folders;

        internal SPFolderCollection(SPFolder parent, List<SPFolder> folders)
        {
            this.parent = parent;
            this.folders = folders;
        }

        public SPFolder Add(string strUrl) { return parent.AddFolder(strUrl); }
        public IEnumerator GetEnumerator() { return folders.GetEnumerator(); }
    }

    public class SPFileCollection
    {
        private readonly SPFolder parent;
        private readonly List<SPFile> files;

        internal SPFileCollection(SPFolder parent, List<SPFile> files)
        {
            this.parent = parent;
            this.files = files;
        }

        public int Count { get { return files.Count; } }
        public SPFile this[int index] { get { return files[index]; } }

        /// <summary>Adds or, with overwrite, replaces a file; the URL is relative to the web.</summary>
        public SPFile Add(string urlOfFile, byte[] file, bool overwrite)
        {
            if (!overwrite && parent.ParentWeb.GetFile(urlOfFile) != null) throw new SPException("A file exists at " + urlOfFile);
            return parent.AddFile(urlOfFile.Substring(urlOfFile.LastIndexOf('/') + 1), file);
        }
    }

    public class SPFile
    {
        /// <summary>
        /// SharePoint also has an Offline check-out type, which this stub lacks.
        /// </summary>
        public enum SPCheckOutType { Online = 0, None = 2 }

        internal readonly XElement E;
        private readonly SPWeb web;
        private readonly SPList list;

        internal SPFile(SPWeb web, XElement e, SPList list)
        {
            this.web = web;
            this.list = list;
            E = e;
        }

        /// <summary>Relative to the web.</summary>
        public string Url { get { return list == null ? E.Attr("url") : Item.Url; } }
        public string Name { get { return Url.Substring(Url.LastIndexOf('/') + 1); } }
        public string Title { get { return list == null ? Name : Item.Title ?? Name; } }
        public string ServerRelativeUrl { get { return web.ServerRelativeUrl + "/" + Url; } }
        public bool InDocumentLibrary { get { return list != null; } }
        public SPListItem Item { get { return list == null ? null : new SPListItem(list, E); } }
        public SPFolder ParentFolder { get { return new SPFolder(web, FarmStore.Dir(Url)); } }
        public SPCheckOutType CheckOutType { get { return E.Attr("checkedOutBy") == null ? SPCheckOutType.None : SPCheckOutType.Online; } }

        /// <summary>
        /// The check-out is always recorded for a fixed account in this stub, not for the current
        /// user as in SharePoint.
        /// </summary>
        public void CheckOut() { Set("checkedOutBy", "SHAREPOINT\\system"); }
        public void UndoCheckOut() { Set("checkedOutBy", null); }

        /// <summary>
        /// The comment is ignored in this stub, while SharePoint keeps it with the checked-in
        /// version. Publish ignores its comment as well.
        /// </summary>
        public void CheckIn(string comment)
        {
            Set("checkedOutBy", null);
            Set("level", "Draft");
        }

        public void Publish(string comment) { Set("level", "Published"); }

        /// <summary>
        /// The bytes are stored as UTF-8 text, so content that is not valid UTF-8 does not read
        /// back byte for byte through OpenBinaryStream. SharePoint keeps the bytes unchanged.
        /// </summary>
        public void SaveBinary(byte[] file)
        {
            FarmStore.Write(() => E.SetElementValue("content", Encoding.UTF8.GetString(file)));
        }

        public void Update() { FarmStore.Save(); }

        public Stream OpenBinaryStream()
        {
            return new MemoryStream(Encoding.UTF8.GetBytes((string)E.Element("content") ?? string.Empty));
        }

        /// <summary>
        /// The personalization scope is ignored in this stub.
        /// </summary>
        public SPLimitedWebPartManager GetLimitedWebPartManager(PersonalizationScope scope)
        {
            return new SPLimitedWebPartManager(this, web);
        }

        private void Set(string name, string value)
        {
            FarmStore.Write(() => E.SetAttributeValue(name, value));
        }
    }
}
