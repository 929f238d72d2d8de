/*
 * Drives the Central Administration page over HTTP through a Browser, posting the form fields and
 * event targets that its controls would post, and then checks the returned HTML or the farm.xml
 * store in Support.WorkDir that the page writes. The helpers must run in order. A GET loads the
 * form, OpenNewDailyScan switches the schedule type so that the hour fields exist, and only after
 * that can SaveNewScan post them. Jobs are found by title in a fresh load of the store each time,
 * so an assertion sees what the server last saved. Every test uses the same store, so jobs that
 * tests add stay in it and each test uses titles of its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace TelroVo.SPChainGang.Tests
{
    /// <summary>The Central Administration page as the web host that tests/run.sh started serves it.</summary>
    public class PageTests
    {
        private const string PathScanId = "a1000000-0000-4000-8000-000000000001";
        /// <summary>
        /// This is the shared store in the work folder, not a private copy from Support.NewFarm, so
        /// the page and the timer runs in these tests read and write the same file.
        /// </summary>
        private readonly string farm = Path.Combine(Support.WorkDir, "farm.xml");
        /// <summary>
        /// xUnit builds a new PageTests for every test, so each test starts with its own Browser
        /// and with no page state left by earlier tests.
        /// </summary>
        private readonly Browser browser = new Browser();

        private XElement Job(string title)
        {
            // The file is reloaded on every call, so a lookup made after a post sees the server's
            // latest write. The method returns null when no job has the title, which the refusal
            // and delete checks rely on. If two jobs share a title, the first in document order
            // wins.
            return XDocument.Load(farm).Descendants("job").FirstOrDefault(j => (string)j.Attribute("title") == title);
        }

        private static string Property(XElement job, string key)
        {
            // Single throws when the key is missing or repeated, so a missing property fails the
            // test here instead of being compared as null.
            return job.Elements("property").Single(p => (string)p.Attribute("key") == key).Value;
        }

        /// <summary>Opens the add form and chooses a daily schedule, as the radio button's post-back does.</summary>
        private void OpenNewDailyScan()
        {
            browser.Get(Browser.Page + "?JobId=New");
            // A null first argument clicks no button, and the third argument names the post-back
            // event target, so this post acts as the radio button changing the schedule type.
            browser.Post(null, new Dictionary<string, string> { { "SectionScheduleType$ScheduleType", "RadioButtonSPDailySchedule" } }, "SectionScheduleType$RadioButtonSPDailySchedule");
            // This guards SaveNewScan, because the begin and end hours it posts only exist once
            // the daily schedule fields are rendered.
            Assert.Contains("SectionScheduleSettings$TxtBeginHour", browser.Html);
        }

        /// <summary>Picks a site collection in the selector, as its post-back does.</summary>
        private string ChooseSite(string siteId)
        {
            // Returns the re-rendered HTML, so callers can check either the error message or the
            // job list for the chosen site.
            return browser.Post(null, new Dictionary<string, string> { { "SiteCollectionSelector", siteId } }, "SiteCollectionSelector");
        }

        private string SaveNewScan(string title, string beginHour)
        {
            // A ConfigureScanMode of 2 is stored as JobMode UpdateLinks, as the add test checks.
            // The end hour is fixed at 23, so only the title and the begin hour decide whether a
            // post is accepted or refused.
            return browser.Post("Buttons$BtnEditJob", new Dictionary<string, string>
            {
                { "ScanTitleSection$NewScanTitle", title },
                { "EmailsSection$NotificationEmails", "page@example.com" },
                { "ScanModeSection$ConfigureScanMode", "2" },
                { "SectionScheduleSettings$TxtBeginHour", beginHour },
                { "SectionScheduleSettings$TxtEndHour", "23" },
            });
        }

        [Fact]
        public void ManageListsTheScheduledScansAndTheLinksList()
        {
            // The listing must show the sample job as an option and must not contain the text
            // Usage Analysis anywhere.
            var html = browser.Get(Browser.Page);

            Assert.Contains(">Path links scan</option>", html);
            Assert.DoesNotContain("Usage Analysis", html);
            Assert.Contains("href=\"http://localhost:8080/sites/chaingang/Lists/SPChainGang Links/AllItems.aspx\"", html);
        }

        [Fact]
        public void AddCreatesTheScanWithItsSchedule()
        {
            OpenNewDailyScan();
            SaveNewScan("Scan added by the page", "4");

            // A save that succeeds answers with a 302 redirect. A refused save re-renders the form
            // with 200, as the refusal test checks.
            Assert.Equal(HttpStatusCode.Found, browser.Response.StatusCode);
            var job = Job("Scan added by the page");
            // The schedule attribute starts with the schedule type, followed by its settings.
            // BeginHour=4 comes from the posted begin hour.
            Assert.StartsWith("SPDailySchedule:", (string)job.Attribute("schedule"));
            Assert.Contains("BeginHour=4", (string)job.Attribute("schedule"));
            Assert.Equal("UpdateLinks", Property(job, "JobMode"));
            Assert.Equal("page@example.com", Property(job, "EmailsToNotify"));
            // These two ids are not among the posted fields, so the page fills them in from its
            // own state.
            Assert.Equal("c0f10000-0000-4000-8000-000000000001", Property(job, "ConfigurationListId"));
            Assert.Equal("5a1e0000-0000-4000-8000-000000000001", Property(job, "SiteCollectionId"));
        }

        [Fact]
        public void AnEmptyTitleOrAMissingOrInvalidScheduleIsRefused()
        {
            browser.Get(Browser.Page + "?JobId=New");
            // This post comes before any schedule type is chosen, so no schedule is sent at all,
            // and the validation summary reports it as not valid.
            var html = browser.Post("Buttons$BtnEditJob", new Dictionary<string, string> { { "ScanTitleSection$NewScanTitle", "Refused scan" } });
            Assert.Contains("<li>The schedule is not valid.</li>", html);

            OpenNewDailyScan();
            // Each save reuses the re-rendered form, so one daily form gives three refusals in
            // turn: an empty title, hour 25 outside the accepted range, and a non-numeric hour.
            Assert.Contains("Enter a title for the scan.", SaveNewScan(string.Empty, "4"));
            Assert.Contains("out of range", SaveNewScan("Refused scan", "25"));
            Assert.Contains("not in a correct format", SaveNewScan("Refused scan", "four"));
            // A 200 here rather than a 302 shows that the last post was re-rendered and not saved.
            Assert.Equal(HttpStatusCode.OK, browser.Response.StatusCode);
            Assert.Null(Job("Refused scan"));

            // The form's and the validators' scripts, without which a browser neither validates nor posts.
            var scripts = Regex.Matches(browser.Html, "<script src=\"([^\"]+)\"").Cast<Match>().Select(m => new Uri(new Uri(Browser.Page), WebUtility.HtmlDecode(m.Groups[1].Value)).AbsoluteUri).ToList();
            Assert.NotEmpty(scripts);
            foreach (var script in scripts)
            {
                // Each src value is HTML-decoded and resolved against Browser.Page before it is
                // fetched, so a relative script path must also answer 200 from the host.
                browser.Get(script);
                Assert.Equal(HttpStatusCode.OK, browser.Response.StatusCode);
            }
        }

        [Fact]
        public void ModifyShowsTheScanAndSavesItsChanges()
        {
            // Opening an existing job by its id fills the form from the store: here, end hour 2
            // and the mode option Path Links Check.
            var html = browser.Get(Browser.Page + "?JobId=" + PathScanId);
            Assert.Contains("Scan details", html);
            Assert.Contains("value=\"2\" name=\"SectionScheduleSettings$TxtEndHour\"", html);
            Assert.Contains("<option selected=\"selected\" value=\"0\">Path Links Check</option>", html);

            // Only the email field is posted. Every other field keeps the value the GET loaded, so
            // the save changes just the recipients.
            browser.Post("Buttons$BtnEditJob", new Dictionary<string, string> { { "EmailsSection$NotificationEmails", "changed@example.com" } });

            Assert.Equal(HttpStatusCode.Found, browser.Response.StatusCode);
            Assert.Equal("changed@example.com", Property(Job("Path links scan"), "EmailsToNotify"));
        }

        [Fact]
        public void RunNowCreatesAnImmediateScanThatTheTimerRunsAndItsReportOpens()
        {
            browser.Get(Browser.Page + "?JobId=" + PathScanId);
            // Run now saves a separate one-time job, titled after the source job, instead of
            // running the scan inside the page.
            browser.Post("Buttons$BtnExecute");
            Assert.Equal(HttpStatusCode.Found, browser.Response.StatusCode);
            var immediate = Job("Immediate Scan for Path links scan");
            Assert.StartsWith("SPOneTimeSchedule:", (string)immediate.Attribute("schedule"));

            // The wait gives the one-time schedule time to come due before run-due checks it.
            System.Threading.Thread.Sleep(11000);
            // Support.Timer points TMPDIR at the tmp folder beside the store, which here is the
            // shared work folder, so that folder is created first.
            Directory.CreateDirectory(Path.Combine(Support.WorkDir, "tmp"));
            Support.Timer(farm, "run-due");
            // lastRunTime is only present after the timer has run the job.
            Assert.NotNull(Job("Immediate Scan for Path links scan").Attribute("lastRunTime"));

            // The source job is also run directly. The reports list below must then hold two
            // entries, and the second one belongs to the immediate scan.
            Support.Timer(farm, "run", "Path links scan");

            var html = browser.Get(Browser.Page);
            // Once it has run, the one-time job no longer shows in the job list.
            Assert.DoesNotContain(">Immediate Scan for Path links scan</option>", html);
            // Choosing the other site and then the first one again re-renders the page with the
            // first site's reports list, which is read from the second response.
            ChooseSite("5a1e0000-0000-4000-8000-000000000002");
            html = ChooseSite("5a1e0000-0000-4000-8000-000000000001");
            // Singleline lets .*? span the rendered options, and because it is lazy it stops at
            // this select's own closing tag.
            var reports = Regex.Match(html, "<select name=\"ReportsSection\\$ReportsListBox\".*?</select>", RegexOptions.Singleline).Value;
            var urls = Regex.Matches(reports, "value=\"([^\"]*)\"").Cast<Match>().Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).ToList();
            Assert.Equal(2, urls.Count);
            // urls[1] is posted as the chosen report, and the redirect is expected to lead to the
            // immediate scan's report.
            browser.Post("ReportsSection$ViewReportButton", new Dictionary<string, string> { { "ReportsSection$ReportsListBox", urls[1] } });
            Assert.Equal(HttpStatusCode.Found, browser.Response.StatusCode);
            var report = browser.Response.Headers.Location;
            // The Location is unescaped before comparing, because the library name and the report
            // name contain spaces and quotes.
            Assert.StartsWith("http://localhost:8080/sites/chaingang/SPChainGang Reports/Report for the scan 'Immediate Scan for Path links scan'", Uri.UnescapeDataString(report.AbsoluteUri));
            // The report is a CSV file whose header row starts with these three columns.
            Assert.StartsWith("Time stamp,Origin,Detected", browser.Get(report.AbsoluteUri));
        }

        [Fact]
        public void DeleteAndRemoveTakeTheScanOutOfTheFarm()
        {
            OpenNewDailyScan();
            SaveNewScan("Scan to delete", "4");
            // The id the store gave the job is needed because the edit form is opened by JobId,
            // not by title.
            var id = (string)Job("Scan to delete").Attribute("id");
            browser.Get(Browser.Page + "?JobId=" + id);
            // Delete on the edit form of the opened job removes it from the store.
            browser.Post("Buttons$BtnDelete");
            Assert.Null(Job("Scan to delete"));

            OpenNewDailyScan();
            SaveNewScan("Scan to remove", "4");
            id = (string)Job("Scan to remove").Attribute("id");
            browser.Get(Browser.Page);
            // Remove on the listing takes the job chosen in the job list box instead of an opened
            // form, and the re-rendered list must no longer name it.
            var html = browser.Post("ScheduledScansSection$RemoveJob", new Dictionary<string, string> { { "ScheduledScansSection$SPChainGangJobs", id } });
            Assert.DoesNotContain("Scan to remove", html);
            Assert.Null(Job("Scan to remove"));
        }

        [Fact]
        public void ASiteWithoutTheListTemplatesFeatureShowsTheErrorAndTheChoiceIsKept()
        {
            browser.Get(Browser.Page);
            // The second site lacks the feature, so the page shows the error and none of the
            // site's jobs.
            var html = ChooseSite("5a1e0000-0000-4000-8000-000000000002");
            Assert.Contains("SPChainGangListTemplates feature is not activated", html);
            Assert.DoesNotContain(">Path links scan</option>", html);

            // A plain GET still shows the error, so the chosen site is kept between requests.
            // Choosing the first site clears the error and brings its jobs back.
            Assert.Contains("SPChainGangListTemplates feature is not activated", browser.Get(Browser.Page));
            html = ChooseSite("5a1e0000-0000-4000-8000-000000000001");
            Assert.DoesNotContain("SPChainGangListTemplates feature is not activated", html);
            Assert.Contains(">Path links scan</option>", html);
        }
    }
}
