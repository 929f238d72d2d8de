// Stand-in for SharePoint: the farm's configuration and content databases, kept in one XML file
// (the farm store) whose path is the environment variable SP_FARM_STORE.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("TimerService")]

namespace Microsoft.SharePoint.StandIn
{
    public static class FarmStore
    {
        public static readonly object Sync = new object();
        private static XDocument doc;
        private static string loadedPath;
        private static DateTime stamp;

        public static string StorePath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("SP_FARM_STORE");
                if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("SP_FARM_STORE is not set");
                return Path.GetFullPath(path);
            }
        }

        /// <summary>Reads the store when the farm is first opened and again when the file has changed.</summary>
        public static void Open()
        {
            lock (Sync)
            {
                var path = StorePath;
                if (doc != null && path == loadedPath && File.GetLastWriteTimeUtc(path) == stamp) return;
                doc = XDocument.Load(path);
                loadedPath = path;
                stamp = File.GetLastWriteTimeUtc(path);
            }
        }

        public static XElement Root
        {
            get
            {
                if (doc == null) Open();
                return doc.Root;
            }
        }

        /// <summary>Changes the store and writes it back.</summary>
        public static void Write(Action change)
        {
            lock (Sync)
            {
                change();
                doc.Save(loadedPath);
                stamp = File.GetLastWriteTimeUtc(loadedPath);
            }
        }

        public static void Save()
        {
            Write(() => { });
        }

        /// <summary>A path of the store, such as the mail folder, relative to the store's folder.</summary>
        public static string Resolve(string path)
        {
            return Path.Combine(Path.GetDirectoryName(loadedPath ?? StorePath), path);
        }

        public static string Attr(this XElement e, string name)
        {
            var a = e == null ? null : e.Attribute(name);
            return a == null ? null : a.Value;
        }

        public static Guid Id(this XElement e)
        {
            var id = e.Attr("id");
            return id == null ? Guid.Empty : new Guid(id);
        }

        public static DateTime Time(string value)
        {
            return string.IsNullOrEmpty(value) ? DateTime.MinValue : DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        public static string Time(DateTime value)
        {
            return value.ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>Joins URL parts with '/', leaving out empty parts.</summary>
        public static string Join(params string[] parts)
        {
            return string.Join("/", parts.Where(p => !string.IsNullOrEmpty(p)).Select(p => p.Trim('/')).Where(p => p.Length > 0));
        }

        public static string Dir(string url)
        {
            var i = url.LastIndexOf('/');
            return i < 0 ? string.Empty : url.Substring(0, i);
        }

        public static bool IsUnder(string url, string baseUrl)
        {
            url = url.TrimEnd('/');
            baseUrl = baseUrl.TrimEnd('/');
            return baseUrl.Length == 0 || url.Equals(baseUrl, StringComparison.OrdinalIgnoreCase)
                   || (url.StartsWith(baseUrl, StringComparison.OrdinalIgnoreCase) && "/?#".IndexOf(url[baseUrl.Length]) >= 0);
        }
    }
}
