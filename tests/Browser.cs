/*
 * Acts as a minimal browser against the locally hosted admin page. Get fetches a page and
 * remembers its address and HTML. Post rebuilds that page's form from the HTML, applies the
 * changes and posts it back to the same address, so a Get must come first. One cookie container
 * keeps cookies across all calls, and redirects are not followed, so a test sees the redirect
 * response itself.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web;

namespace TelroVo.SPChainGang.Tests
{
    /// <summary>Gets the Central Administration page of the running web host and posts its form as a browser would.</summary>
    internal class Browser
    {
        public const string Page = "http://localhost:8080/_admin/SPChainGang/SPChainGangWarden.aspx";
        /// <summary>
        /// Because auto-redirect is off, a 3xx comes back as Response with its target in the
        /// headers. The shared container carries cookies, such as the site selector's, into later
        /// requests.
        /// </summary>
        private readonly HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false });
        /// <summary>
        /// Set only by Get, so every Post goes back to the last page fetched, even after an earlier
        /// Post.
        /// </summary>
        private string url;

        public Browser()
        {
            // Without a browser's name ASP.NET renders no client scripts, such as the validators'.
            client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0");
        }

        public HttpResponseMessage Response { get; private set; }
        public string Html { get; private set; }

        public string Get(string address)
        {
            url = address;
            return Read(client.GetAsync(address).Result);
        }

        /// <summary>Posts the last page's form with its current values, the changes, and the button (or post-back target).</summary>
        public string Post(string button, IDictionary<string, string> changes = null, string eventTarget = null)
        {
            var fields = Fields();
            if (eventTarget != null) fields["__EVENTTARGET"] = eventTarget;
            // The value is taken from the button's input in the current HTML. The pattern needs
            // name and value adjacent in that order; when there is no match, Groups[1].Value is
            // empty and the button is posted with an empty value.
            if (button != null) fields[button] = Regex.Match(Html, "name=\"" + Regex.Escape(button) + "\" value=\"([^\"]*)\"").Groups[1].Value;
            // Applied last, so a change overrides scraped values, the event target and the button
            // alike.
            foreach (var change in changes ?? new Dictionary<string, string>()) fields[change.Key] = change.Value;
            return Read(client.PostAsync(url, new FormUrlEncodedContent(fields)).Result);
        }

        private string Read(HttpResponseMessage response)
        {
            Response = response;
            Html = response.Content.ReadAsStringAsync().Result;
            return Html;
        }

        private Dictionary<string, string> Fields()
        {
            var fields = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(Html, "<input ([^>]*)>"))
            {
                var attrs = Regex.Matches(input.Groups[1].Value, "(\\w+)=\"([^\"]*)\"").Cast<Match>()
                    .ToDictionary(a => a.Groups[1].Value, a => HttpUtility.HtmlDecode(a.Groups[2].Value));
                string type, name, value;
                attrs.TryGetValue("type", out type);
                // Submit inputs are left out because only the clicked one is posted, and Post adds
                // it. Radios count only when checked. Inputs without a name are never sent.
                if (!attrs.TryGetValue("name", out name) || type == "submit" || (type == "radio" && !attrs.ContainsKey("checked"))) continue;
                fields[name] = attrs.TryGetValue("value", out value) ? value : string.Empty;
            }
            foreach (Match select in Regex.Matches(Html, "<select [^>]*name=\"([^\"]+)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            {
                var options = Regex.Matches(select.Groups[2].Value, "<option( selected=\"selected\")? value=\"([^\"]*)\"").Cast<Match>().ToList();
                // A selected option wins. Without one, a drop-down posts its first option, but a
                // list box (a select with size) posts nothing. Example: options a and b with none
                // selected give a; with size="4" the field is absent.
                var chosen = options.FirstOrDefault(o => o.Groups[1].Success) ?? (select.Value.Contains(" size=") ? null : options.FirstOrDefault());
                if (chosen != null) fields[select.Groups[1].Value] = HttpUtility.HtmlDecode(chosen.Groups[2].Value);
            }
            return fields;
        }
    }
}
