// Stand-in for SharePoint's web front: answers every URL under a site collection with the stored
// file's bytes (200) or 404. The web front (stubs/web/nginx.conf) hands it the site URL in the
// X-Site-Url header; Central Administration (/_admin, /_controltemplates) is left to ASP.NET.
using System;
using System.Linq;
using System.Text;
using System.Web;
using Microsoft.SharePoint.StandIn;

namespace Microsoft.SharePoint.StandIn
{
    public class ContentModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.BeginRequest += (sender, e) => Serve(((HttpApplication)sender).Context);
        }

        private static void Serve(HttpContext context)
        {
            var url = context.Request.Headers["X-Site-Url"];
            if (url == null) return;
            var path = Uri.UnescapeDataString(url.Split('?')[0]);
            FarmStore.Open();
            var site = FarmStore.Root.Descendants("site").Select(s => s.Attr("url"))
                .Where(u => FarmStore.IsUnder(path, new Uri(u).AbsolutePath)).OrderByDescending(u => u.Length).FirstOrDefault();
            var file = site == null ? null : new SPSite(site + path.Substring(new Uri(site).AbsolutePath.TrimEnd('/').Length)).OpenWeb().GetFile(path);
            if (file == null)
            {
                context.Response.StatusCode = 404;
                context.Response.Write("404 NOT FOUND");
            }
            else
            {
                context.Response.ContentType = MimeMapping.GetMimeMapping(file.Name);
                var stream = file.OpenBinaryStream();
                stream.CopyTo(context.Response.OutputStream);
            }
            context.ApplicationInstance.CompleteRequest();
        }

        public void Dispose() { }
    }
}
