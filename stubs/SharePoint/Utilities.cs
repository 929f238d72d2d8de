// Stand-in for SharePoint: utilities (setup path, mail written to the farm's mail folder, redirects,
// encoding), the diagnostics log, and the CAML.NET replacement.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using Microsoft.SharePoint.StandIn;

namespace Microsoft.SharePoint.Utilities
{
    [Flags]
    public enum SPRedirectFlags { Default = 0 }

    public static class SPUtility
    {
        /// <summary>
        /// &lt;root&gt;\sub, the root from SP_SETUP_ROOT (the folder that holds TEMPLATE); each part of sub
        /// takes the case of the folder that exists, as on Windows.
        /// </summary>
        public static string GetGenericSetupPath(string strSubdir)
        {
            var path = Environment.GetEnvironmentVariable("SP_SETUP_ROOT");
            foreach (var part in strSubdir.Split('\\'))
            {
                var match = Directory.Exists(path) ? Directory.GetDirectories(path).Select(Path.GetFileName).FirstOrDefault(d => d.Equals(part, StringComparison.OrdinalIgnoreCase)) : null;
                path = Path.Combine(path, match ?? part);
            }
            return path;
        }

        public static bool IsEmailServerSet(SPWeb web)
        {
            // The web is ignored in this stub and only the farm's mailFolder attribute counts;
            // SharePoint checks the outgoing mail server setting.
            return !string.IsNullOrEmpty(FarmStore.Root.Attr("mailFolder"));
        }

        /// <summary>Writes the message into the farm's mail folder, one file a message.</summary>
        public static bool SendEmail(SPWeb web, bool fAppendHtmlTag, bool fHtmlEncode, string to, string subject, string htmlBody)
        {
            var folder = FarmStore.Resolve(FarmStore.Root.Attr("mailFolder"));
            Directory.CreateDirectory(folder);
            var body = fHtmlEncode ? HttpUtility.HtmlEncode(htmlBody) : htmlBody;
            // In this stub no mail is sent: the message becomes a file, and true is returned
            // unless writing throws. SharePoint sends through SMTP and returns false on failure.
            File.WriteAllText(Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".eml"),
                "To: " + to + "\nSubject: " + subject + "\n\n" + (fAppendHtmlTag ? "<html><body>" + body + "</body></html>" : body));
            return true;
        }

        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context)
        {
            // The flags are ignored in this stub.
            context.Response.Redirect(url, true);
            return true;
        }

        public static void TransferToErrorPage(string message)
        {
            // In this stub a bare error page is written into the current response, which then
            // ends; SharePoint transfers to its own error page.
            var response = HttpContext.Current.Response;
            response.Clear();
            response.Write("<html><body><h1>Error</h1><p class=\"error\">" + HttpUtility.HtmlEncode(message) + "</p></body></html>");
            response.End();
        }
    }

    public static class SPEncode
    {
        /// <summary>Percent-encodes what may not stand in a URL (spaces, quotes, non-ASCII), keeping its delimiters.</summary>
        public static string UrlEncodeAsUrl(string urlToEncode)
        {
            if (urlToEncode == null) return null;
            var result = new StringBuilder();
            foreach (var b in Encoding.UTF8.GetBytes(urlToEncode))
                result.Append(b > 0x20 && b < 0x7f && "\"<>\\^`{|}".IndexOf((char)b) < 0 ? ((char)b).ToString() : "%" + b.ToString("X2"));
            return result.ToString();
        }

        public static string HtmlEncode(string keyword) { return HttpUtility.HtmlEncode(keyword); }
        public static string HtmlDecode(string keyword) { return HttpUtility.HtmlDecode(keyword); }
    }

    public static class SPHttpUtility
    {
        public static string NoEncode(string str) { return str; }
        public static string HtmlEncode(string str) { return HttpUtility.HtmlEncode(str); }
    }

    public static class SPUrlUtility
    {
        public static string CombineUrl(string baseUrlPath, string additionalNodes)
        {
            return baseUrlPath.TrimEnd('/') + "/" + additionalNodes.TrimStart('/');
        }
    }
}

namespace Microsoft.Office.Server.Diagnostics
{
    public static class PortalLog
    {
        public static void LogString(string format, params object[] args)
        {
            Console.Error.WriteLine(args.Length == 0 ? format : string.Format(format, args));
        }
    }
}

namespace JohnHolliday.Caml.Net
{
    /// <summary>Replacement for CAML.NET: builds CAML query text.</summary>
    public static class CAML
    {
        public static string Where(string condition) { return "<Where>" + condition + "</Where>"; }
        public static string Eq(string fieldRef, string value) { return "<Eq>" + fieldRef + value + "</Eq>"; }
        public static string FieldRef(string name) { return "<FieldRef Name='" + System.Security.SecurityElement.Escape(name) + "' />"; }
        public static string Value(string value) { return "<Value Type='Text'>" + System.Security.SecurityElement.Escape(value) + "</Value>"; }
    }
}
