// Stand-in for SharePoint: site collections, webs, users and features, read from the farm store.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.StandIn;

namespace Microsoft.SharePoint
{
    public class SPException : Exception
    {
        internal SPException(string message) : base(message) { }
    }

    public class SPSecurableObject { }

    public class SPUserToken { }

    public class SPUser
    {
        internal SPUser() { }
        public SPUserToken UserToken { get { return new SPUserToken(); } }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>
        /// In this stub the delegate runs under the caller's own identity; SharePoint runs it as
        /// the application pool account.
        /// </summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }

    public class SPSite : IDisposable
    {
        internal readonly XElement E;
        private readonly string requestUrl;

        /// <summary>The site collection with the longest URL that the given URL falls under.</summary>
        public SPSite(string requestUrl)
        {
            FarmStore.Open();
            this.requestUrl = requestUrl;
            E = FarmStore.Root.Descendants("site").Where(s => FarmStore.IsUnder(requestUrl, s.Attr("url")))
                .OrderByDescending(s => s.Attr("url").Length).FirstOrDefault();
            if (E == null) throw new FileNotFoundException("No site collection at " + requestUrl);
        }

        public SPSite(Guid id)
        {
            FarmStore.Open();
            E = FarmStore.Root.Descendants("site").FirstOrDefault(s => s.Id() == id);
            if (E == null) throw new FileNotFoundException("No site collection with the id " + id);
            requestUrl = Url;
        }

        /// <summary>
        /// The user token is ignored in this stub, so the site opens exactly as with the id alone;
        /// SharePoint opens it in that user's context.
        /// </summary>
        public SPSite(Guid id, SPUserToken userToken) : this(id) { }

        public string Url { get { return E.Attr("url"); } }
        public SPWeb RootWeb { get { return new SPWeb(this, E.Element("web")); } }
        public SPUser SystemAccount { get { return new SPUser(); } }
        public SPWebApplication WebApplication { get { return new SPWebApplication(E.Parent); } }
        public SPFeatureCollection Features { get { return new SPFeatureCollection(this); } }

        public SPWebCollection AllWebs
        {
            get { return new SPWebCollection(E.Descendants("web").Select(w => new SPWeb(this, w)).ToList()); }
        }

        /// <summary>The deepest web under the URL the site was opened with.</summary>
        public SPWeb OpenWeb()
        {
            return new SPWeb(this, FindWeb(requestUrl) ?? E.Element("web"));
        }

        /// <summary>A web by absolute, server-relative or site-relative URL; one that does not exist when none has it.</summary>
        public SPWeb OpenWeb(string strUrl)
        {
            string url = strUrl ?? string.Empty;
            if (!url.Contains("://"))
                url = url.StartsWith("/") ? new Uri(new Uri(Url), url).ToString() : FarmStore.Join(Url, url);
            var web = FindWeb(url);
            return new SPWeb(this, web != null && web.Attr("url").TrimEnd('/').Equals(url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase) ? web : null);
        }

        private XElement FindWeb(string url)
        {
            url = Uri.UnescapeDataString(url);
            return E.Descendants("web").Where(w => FarmStore.IsUnder(url, w.Attr("url")))
                .OrderByDescending(w => w.Attr("url").Length).FirstOrDefault();
        }

        /// <summary>
        /// Dispose does nothing in this stub; SharePoint releases the site's resources here.
        /// </summary>
        public void Dispose() { }
    }

    public class SPWebCollection : IEnumerable
    {
        private readonly List<SPWeb> webs;
        internal SPWebCollection(List<SPWeb> webs) { this.webs = webs; }
        public int Count { get { return webs.Count; } }
        public IEnumerator GetEnumerator() { return webs.GetEnumerator(); }
    }

    public class SPWeb : IDisposable
    {
        internal readonly XElement E;
        private readonly SPSite site;

        internal SPWeb(SPSite site, XElement e)
        {
            this.site = site;
            E = e;
        }

        public string Title { get { return E.Attr("title"); } }
        public Guid ID { get { return E.Id(); } }
        public string Url { get { return E.Attr("url"); } }
        public bool Exists { get { return E != null; } }
        /// <summary>
        /// Only stored in this stub and never checked; SharePoint refuses updates made during a GET
        /// request unless it is set.
        /// </summary>
        public bool AllowUnsafeUpdates { get; set; }
        public SPSite Site { get { return site; } }
        public SPListCollection Lists { get { return new SPListCollection(this); } }
        public SPFolder RootFolder { get { return new SPFolder(this, string.Empty); } }

        internal string ServerRelativeUrl { get { return new Uri(Url).AbsolutePath.TrimEnd('/'); } }

        /// <summary>Makes an absolute or server-relative URL relative to this web.</summary>
        internal string Relative(string url)
        {
            if (url.Contains("://")) url = new Uri(url).AbsolutePath;
            url = Uri.UnescapeDataString(url);
            if (url.StartsWith("/"))
                url = FarmStore.IsUnder(url, ServerRelativeUrl) ? url.Substring(ServerRelativeUrl.Length) : url;
            return url.Trim('/');
        }

        internal IEnumerable<SPList> AllLists()
        {
            return E.Elements("list").Select(l => new SPList(this, l));
        }

        /// <summary>The list whose root folder holds the web-relative URL, or null.</summary>
        internal SPList ListAt(string url)
        {
            return AllLists().Where(l => FarmStore.IsUnder(url, l.RootUrl)).OrderByDescending(l => l.RootUrl.Length).FirstOrDefault();
        }

        /// <summary>The files of the web: loose files and the files of its libraries.</summary>
        internal IEnumerable<SPFile> AllFiles()
        {
            return E.Elements("file").Select(f => new SPFile(this, f, null))
                .Concat(AllLists().SelectMany(l => l.E.Elements("item").Where(i => i.Attr("type") == "File").Select(i => new SPFile(this, i, l))));
        }

        public SPFile GetFile(string strUrl)
        {
            var url = Relative(strUrl.Split('?')[0]);
            return AllFiles().FirstOrDefault(f => f.Url.Equals(url, StringComparison.OrdinalIgnoreCase));
        }

        public SPList GetList(string strUrl)
        {
            var list = ListAt(Relative(strUrl));
            if (list == null) throw new FileNotFoundException("No list at " + strUrl);
            return list;
        }

        public void Dispose() { }
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeatureReceiverProperties(SPFeature feature) { Feature = feature; }
        public SPFeature Feature { get; private set; }
    }

    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties) { }
    }

    public class SPFeature
    {
        internal readonly XElement E;
        internal SPFeature(object parent, XElement e)
        {
            Parent = parent;
            E = e;
        }

        public object Parent { get; private set; }
    }

    public class SPFeatureCollection
    {
        private readonly SPSite site;
        internal SPFeatureCollection(SPSite site) { this.site = site; }

        /// <summary>The activated feature with that id, or null.</summary>
        public SPFeature this[Guid featureId]
        {
            get
            {
                var e = site.E.Elements("feature").FirstOrDefault(f => f.Id() == featureId && f.Attr("active") != "false");
                return e == null ? null : new SPFeature(site, e);
            }
        }
    }
}
