/*
 * Runs sample jobs through TimerService.exe against copies of the sample farm store and checks
 * what they leave behind: report rows, the links and reports lists, rewritten content, mail or FTP
 * files, and the log. PathScanRun runs the path links scan once, and IClassFixture shares that
 * single run with every test in ScanTests, so those tests only read its results. Tests that need
 * another job or a changed store create a private copy with Support.NewFarm. Report rows are CSV
 * lines whose third column is the detected link, and Row matches that column exactly.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace TelroVo.SPChainGang.Tests
{
    /// <summary>The sample "Path links scan" job, run once by the Timer Service stand-in.</summary>
    public class PathScanRun
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the timer always works on a fresh
        /// copy of the store.
        /// </summary>
        public readonly string Farm = Support.NewFarm();
        public readonly XDocument After;
        public readonly string[] Rows;

        public PathScanRun()
        {
            Support.Timer(Farm, "run", "Path links scan");
            // The store is reloaded from the file after the process exits, because the timer
            // writes its changes to that file.
            After = XDocument.Load(Farm);
            Rows = Support.ReportRows(After);
        }
    }

    public class ScanTests : IClassFixture<PathScanRun>
    {
        private readonly PathScanRun path;

        public ScanTests(PathScanRun path)
        {
            this.path = path;
        }

        private static string Row(string[] rows, string detected)
        {
            // Split cuts at every comma, so index 2 is the detected link only while the earlier
            // columns hold no commas. SingleOrDefault returns null when no row matches and throws
            // when two rows report the same link.
            return rows.SingleOrDefault(r => r.Split(',')[2] == detected);
        }

        [Fact]
        public void CheckPathLinksReportsUploadsRecordsAndMails()
        {
            // Each expected link must appear in exactly one row, and that row must name where the
            // link was found: a page with its mapping, a field type or a web part.
            Assert.Contains("Site page; Mapping 1", Row(path.Rows, "http://localhost:8080/sites/chaingang/old/missing.aspx"));
            Assert.Contains("Note Field (RichText)", Row(path.Rows, "/sites/chaingang/old/about.aspx"));
            Assert.Contains("URL Field", Row(path.Rows, "http://localhost:8080/sites/chaingang/old/info.aspx"));
            Assert.Contains("SummaryLinks Field", Row(path.Rows, "http://localhost:8080/sites/chaingang/old/related.aspx"));
            Assert.Contains("SummaryLinkWebPart", Row(path.Rows, "http://localhost:8080/sites/chaingang/old/links.aspx"));
            Assert.Contains("Excel Web Access Web Part", Row(path.Rows, "http://localhost:8080/sites/chaingang/old/Book.xlsx"));
            // For these two links, the row is matched on the path of the page that holds the link.
            Assert.Contains("team/default.aspx", Row(path.Rows, "http://localhost:8080/sites/chaingang/old/team.aspx"));
            Assert.Contains("SitePages/Sub/deep.aspx", Row(path.Rows, "http://localhost:8080/sites/chaingang/old/archive/2010.aspx"));

            // Single requires that the run added exactly one item to the links list, and that its
            // URL points at the uploaded report. log.txt must be uploaded to the reports library
            // as well.
            var links = Support.List(path.After, "SPChainGang Links").Elements("item").Single();
            Assert.StartsWith("http://localhost:8080/sites/chaingang/SPChainGang Reports/Report for the scan 'Path links scan'", Support.Value(links, "URL"));
            Assert.Contains(Support.List(path.After, "SPChainGang Reports").Elements("item"), i => (string)i.Attribute("name") == "log.txt");

            // Mail is written as files in a mail folder beside the store, and Single requires
            // exactly one message.
            var mail = File.ReadAllText(Directory.GetFiles(Path.Combine(Path.GetDirectoryName(path.Farm), "mail")).Single());
            Assert.Contains("To: admin@example.com", mail);
            Assert.Contains("Subject: SPChainGang scan report", mail);
            Assert.Contains("Path Links Check", mail);
        }

        [Fact]
        public void OnlySameHostLinksUnderAMappingAreReported()
        {
            // Links on another host, links under a folder that only begins with the mapped name,
            // and links outside any mapping are left out. A link under the deeper archive folder
            // is matched by the second mapping.
            Assert.DoesNotContain(path.Rows, r => r.Contains("elsewhere.example.com"));
            Assert.Null(Row(path.Rows, "http://localhost:8080/sites/chaingang/oldies/keep.aspx"));
            Assert.Null(Row(path.Rows, "http://localhost:8080/sites/chaingang/other.aspx"));
            Assert.Contains("Mapping 2", Row(path.Rows, "http://localhost:8080/sites/chaingang/old/archive/logo.png"));
        }

        [Fact]
        public void UserInformationListIsSkippedAndAnUnreadableItemIsLoggedAndSkipped()
        {
            // The link held in the user information list is not reported. The unreadable item is
            // named in the log instead of stopping the run, and the notes link is still reported.
            Assert.Null(Row(path.Rows, "http://localhost:8080/sites/chaingang/old/user.aspx"));
            Assert.Null(Row(path.Rows, "http://localhost:8080/sites/chaingang/old/unreadable.aspx"));
            Assert.Contains("Unable to scan item Unreadable {draft} in list", Support.Log(path.Farm));
            Assert.NotNull(Row(path.Rows, "http://localhost:8080/sites/chaingang/old/notes.aspx"));
        }

        [Fact]
        public void CheckBrokenLinksReportsOnlyLinksAnsweringAnError()
        {
            // Each other job gets its own store, so the shared fixture keeps the rows of the path
            // scan alone.
            var farm = Support.NewFarm();
            Support.Timer(farm, "run", "Broken links scan");
            var rows = Support.ReportRows(XDocument.Load(farm));

            // Only the link that answers 404 is reported; a link that answers without an error is
            // left out.
            Assert.Contains("HTTP Status 404", Row(rows, "http://localhost:8080/sites/chaingang/old/missing.aspx"));
            Assert.Null(Row(rows, "http://localhost:8080/sites/chaingang/old/default.aspx"));
        }

        [Fact]
        public void UpdateLinksRewritesFieldsFilesAndWebParts()
        {
            var farm = Support.NewFarm();
            Support.Timer(farm, "run", "Update links scan");
            var after = XDocument.Load(farm);

            // In update mode the row also carries the new link, written just before the place
            // where the link was found.
            Assert.Contains("/sites/chaingang/new/about.aspx,Note Field (RichText)", Row(Support.ReportRows(after), "/sites/chaingang/old/about.aspx"));
            var announcement = Support.List(after, "Announcements").Elements("item").First();
            Assert.Contains("href=\"/sites/chaingang/new/about.aspx\"", Support.Value(announcement, "Body"));
            Assert.Equal("http://localhost:8080/sites/chaingang/new/info.aspx, More information", Support.Value(announcement, "MoreInfo"));
            // Rewriting keeps the form of each link. Relative links stay relative and absolute
            // links stay absolute, logo.png moves to archive/ by the second mapping, and a link to
            // another host is left unchanged.
            var home = (string)after.Descendants("file").First(f => (string)f.Attribute("url") == "default.aspx").Element("content");
            Assert.Contains("http://localhost:8080/sites/chaingang/new/default.aspx", home);
            Assert.Contains("http://localhost:8080/sites/chaingang/archive/logo.png", home);
            Assert.Contains("http://elsewhere.example.com/sites/chaingang/old/default.aspx", home);

            var page = Support.List(after, "Pages").Elements("item").Single();
            // The stored property of the summary links web part holds the rewritten link, and the
            // page ends checked in and published.
            var store = page.Elements("webpart").Single(w => (string)w.Attribute("id") == "g_news_slwp").Element("p").Value;
            Assert.Contains("http://localhost:8080/sites/chaingang/new/links.aspx", store);
            Assert.Null(page.Attribute("checkedOutBy"));
            Assert.Equal("Published", (string)page.Attribute("level"));
        }

        [Fact]
        public void ReportGoesByFtpWhenTheLibraryIsMissingAndNoMailWithoutRecipients()
        {
            // With the reports library and every EmailsToNotify property removed before saving,
            // the report goes to the FTP server and no mail is written.
            var farm = Support.NewFarm(doc =>
            {
                Support.List(doc, "SPChainGang Reports").Remove();
                doc.Descendants("property").Where(p => (string)p.Attribute("key") == "EmailsToNotify").Remove();
            });
            Support.Timer(farm, "run", "Path links scan");

            var url = Support.Value(Support.List(XDocument.Load(farm), "SPChainGang Links").Elements("item").Single(), "URL");
            Assert.StartsWith("ftp://127.0.0.1:2121/SPChainGang/Report for the scan 'Path links scan'", url);
            // The FTP server's files sit under WorkDir, and the right report folder is the one
            // whose name appears in the URL in the links list.
            var folder = Directory.GetDirectories(Path.Combine(Support.WorkDir, "ftp", "SPChainGang"))
                .Single(d => url.Contains(Path.GetFileName(d)));
            Assert.Contains("old/missing.aspx", File.ReadAllText(Path.Combine(folder, "report.csv")));
            Assert.True(File.Exists(Path.Combine(folder, "log.txt")));
            // With no recipients, the mail folder is never created.
            Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(farm), "mail")));
        }

        [Fact]
        public void SecondJobOfTheSameSiteCollectionWaitsForTheFirst()
        {
            var farm = Support.NewFarm();
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Both jobs, which are on the same site collection, run in a single timer process.
            Support.Timer(farm, "run", "Path links scan", "Update links scan");

            // The elapsed time must reach ten seconds, because the second job waits for the first.
            Assert.True(watch.Elapsed.TotalSeconds >= 10, "the second job did not wait");

            var log = Support.Log(farm);
            // An ordinal search of the log: the second job's start must come after the first job's
            // completion, and the whole log is shown when it does not.
            var firstDone = log.IndexOf("Completed job (Path links scan)", StringComparison.Ordinal);
            var secondStart = log.IndexOf("job (Update links scan) started", StringComparison.Ordinal);
            Assert.True(firstDone >= 0 && secondStart > firstDone, log);
            // Each job adds its own item to the links list.
            Assert.Equal(2, Support.List(XDocument.Load(farm), "SPChainGang Links").Elements("item").Count());
        }
    }
}
