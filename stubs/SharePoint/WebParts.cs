// Stand-in for SharePoint: the web parts stored on a page (type, id, title, properties) and the
// web part classes the project reads, built on ASP.NET's own WebPart.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.StandIn;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace Microsoft.SharePoint.WebPartPages
{
    public class ContentEditorWebPart : WebPart
    {
        public XmlElement Content { get; set; }
    }

    public class PageViewerWebPart : WebPart
    {
        public string ContentLink { get; set; }
    }

    public class SPLimitedWebPartCollection : IEnumerable
    {
        private readonly List<WebPart> parts;
        internal SPLimitedWebPartCollection(List<WebPart> parts) { this.parts = parts; }
        public WebPart this[string storageKey] { get { return parts.First(p => p.ID == storageKey); } }
        public IEnumerator GetEnumerator() { return parts.GetEnumerator(); }
    }

    /// <summary>Builds the page's web parts from the store; SaveChanges writes a part's properties back.</summary>
    public class SPLimitedWebPartManager : IDisposable
    {
        private static readonly Type[] Types =
        {
            typeof(ContentEditorWebPart), typeof(PageViewerWebPart), typeof(Publishing.WebControls.SummaryLinkWebPart),
            typeof(Publishing.WebControls.ContentByQueryWebPart), typeof(Office.Excel.WebUI.ExcelWebRenderer)
        };

        private readonly SPFile file;

        internal SPLimitedWebPartManager(SPFile file, SPWeb web)
        {
            this.file = file;
            Web = web;
            WebParts = new SPLimitedWebPartCollection(file.E.Elements("webpart").Select(Build).ToList());
        }

        public SPWeb Web { get; private set; }
        public SPLimitedWebPartCollection WebParts { get; private set; }

        private static WebPart Build(XElement e)
        {
            var part = (WebPart)Activator.CreateInstance(Types.First(t => t.Name == e.Attr("type")));
            part.ID = e.Attr("id");
            part.Title = e.Attr("title");
            foreach (var p in e.Elements("p"))
            {
                var property = part.GetType().GetProperty(p.Attr("n"));
                if (property.PropertyType == typeof(XmlElement))
                {
                    var element = new XmlDocument().CreateElement(p.Attr("n"));
                    element.InnerText = p.Value;
                    property.SetValue(part, element, null);
                }
                else property.SetValue(part, p.Value, null);
            }
            return part;
        }

        /// <summary>
        /// In this stub only properties that already have a p element in the store are written
        /// back; SharePoint saves all of the part's personalizable properties.
        /// </summary>
        public void SaveChanges(WebPart webPart)
        {
            var e = file.E.Elements("webpart").First(w => w.Attr("id") == webPart.ID);
            FarmStore.Write(() =>
            {
                foreach (var p in e.Elements("p"))
                {
                    var value = webPart.GetType().GetProperty(p.Attr("n")).GetValue(webPart, null);
                    p.Value = (value is XmlElement ? ((XmlElement)value).InnerText : (string)value) ?? string.Empty;
                }
            });
        }

        public void Dispose() { }
    }
}

namespace Microsoft.SharePoint.Publishing.WebControls
{
    public class SummaryLinkWebPart : WebPart
    {
        public string SummaryLinkStore { get; set; }
    }

    public class ContentByQueryWebPart : WebPart
    {
        public string ListGuid { get; set; }
        public string WebUrl { get; set; }
    }
}

namespace Microsoft.Office.Excel.WebUI
{
    public class ExcelWebRenderer : WebPart
    {
        public string WorkbookUri { get; set; }
    }
}

namespace Microsoft.SharePoint.Publishing
{
    public class SummaryLink
    {
        /// <summary>
        /// Internal in this stub; in SharePoint Title is public.
        /// </summary>
        internal string Title { get; set; }
        public string LinkUrl { get; set; }
    }

    public class SummaryLinkCollection : List<SummaryLink> { }
}

namespace Microsoft.SharePoint.Publishing.Fields
{
    /// <summary>The stand-in's own form: one &lt;a href="url"&gt;title&lt;/a&gt; a link inside a div.</summary>
    public class SummaryLinkFieldValue
    {
        public SummaryLinkFieldValue(string fieldValue)
        {
            var root = XElement.Parse(fieldValue);
            SummaryLinks = new SummaryLinkCollection();
            SummaryLinks.AddRange(root.Elements("a").Select(a => new SummaryLink { LinkUrl = a.Attr("href"), Title = a.Value }));
        }

        public SummaryLinkCollection SummaryLinks { get; private set; }

        public override string ToString()
        {
            return new XElement("div", SummaryLinks.Select(l => new XElement("a", new XAttribute("href", l.LinkUrl ?? string.Empty), l.Title))).ToString(SaveOptions.DisableFormatting);
        }
    }
}
