// Stand-in for SharePoint: the Central Administration page base and the controls the page uses,
// rendering plain HTML.
using System;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.StandIn;

namespace Microsoft.SharePoint.ApplicationPages
{
    public class OperationsPage : Page
    {
        public virtual string PageToRedirectOnCancel { get { return null; } }
    }
}

namespace Microsoft.SharePoint
{
    /// <summary>Begin does nothing; End redirects to the given page.</summary>
    public sealed class SPLongOperation : IDisposable
    {
        private readonly Page page;
        public SPLongOperation(Page page) { this.page = page; }
        /// <summary>
        /// In this stub both are only stored; SharePoint shows them on the wait page while the
        /// operation runs.
        /// </summary>
        public string LeadingHTML { get; set; }
        public string TrailingHTML { get; set; }
        public void Begin() { }
        public void End(string strRedirectPage) { page.Response.Redirect(strRedirectPage, true); }
        public void Dispose() { }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public class InputFormTextBox : TextBox { }

    public class InputFormRequiredFieldValidator : RequiredFieldValidator { }

    /// <summary>
    /// Renders nothing in this stub; SharePoint's ScriptLink emits script references.
    /// </summary>
    public class ScriptLink : Control { }

    /// <summary>Writes its text HTML-encoded.</summary>
    public class EncodedLiteral : Literal
    {
        protected override void Render(HtmlTextWriter writer) { writer.Write(HttpUtility.HtmlEncode(Text)); }
    }

    /// <summary>A text box holding the date and time as yyyy-MM-dd HH:mm:ss.</summary>
    public class DateTimeControl : TextBox
    {
        public DateTime SelectedDate
        {
            get { return DateTime.ParseExact(Text, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }
            set { Text = value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }
        }
    }

    /// <summary>The farm's site collections in a drop-down that posts back; the choice is kept in a cookie.</summary>
    public class SiteAdministrationSelector : DropDownList
    {
        private const string CookieName = "SiteAdministrationSelector";

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            AutoPostBack = true;
            FarmStore.Open();
            foreach (var site in FarmStore.Root.Descendants("site"))
                Items.Add(new ListItem(site.Attr("url"), site.Attr("id")));
            var cookie = Page.Request.Cookies[CookieName];
            if (cookie != null && Items.FindByValue(cookie.Value) != null) SelectedValue = cookie.Value;
        }

        public string CurrentId
        {
            get
            {
                Page.Response.Cookies.Set(new HttpCookie(CookieName, SelectedValue));
                return SelectedValue;
            }
        }
    }

    /// <summary>A titled section; the controls of its templates become the page's fields.</summary>
    public class InputFormSection : UserControl
    {
        public string Title { get; set; }
        public string Description { get; set; }

        [TemplateInstance(TemplateInstance.Single), PersistenceMode(PersistenceMode.InnerProperty)]
        public ITemplate Template_InputFormControls { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Controls.Add(new LiteralControl("<fieldset><legend>" + HttpUtility.HtmlEncode(Title) + "</legend><p>" + HttpUtility.HtmlEncode(Description)));
            Controls.Add(new LiteralControl("</p>"));
            if (Template_InputFormControls != null) Template_InputFormControls.InstantiateIn(this);
            Controls.Add(new LiteralControl("</fieldset>"));
        }
    }

    public class ButtonSection : UserControl
    {
        [TemplateInstance(TemplateInstance.Single), PersistenceMode(PersistenceMode.InnerProperty)]
        public ITemplate Template_Buttons { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            if (Template_Buttons != null) Template_Buttons.InstantiateIn(this);
        }
    }
}
