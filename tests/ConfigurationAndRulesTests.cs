using System;
using System.IO;
using TelroVo.SPChainGang.Core.Configuration;
using TelroVo.SPChainGang.Core.Data.Entity;
using TelroVo.SPChainGang.Core.ExtensionMethods;
using TelroVo.SPChainGang.Core.Util;
using Xunit;

namespace TelroVo.SPChainGang.Tests
{
    public class ConfigurationAndRulesTests
    {
        [Fact]
        public void SettingsAreReadFromTheShippedFile()
        {
            Environment.SetEnvironmentVariable("SP_SETUP_ROOT", Support.SetupRoot);
            var settings = new ConfigurationSettings();

            Assert.Contains("{0}", settings.MailBodyTemplate);
            Assert.Contains("{2}", settings.MailBodyTemplate);
            Assert.Equal("SPChainGang scan report", settings.MailSubject);
            Assert.Equal("127.0.0.1:2121", settings.FTPHost);
            Assert.False(settings.UpdateExternalLinksOnly);
        }

        [Fact]
        public void LinksResolveAgainstThePage()
        {
            var page = new Uri("http://localhost:8080/sites/a/Pages/p.aspx");

            Assert.Equal("http://localhost:8080/sites/a/Pages/b.aspx", "b.aspx".GetAbsoluteUri(page).ToString());
            Assert.Equal("http://localhost:8080/sites/b/x.aspx#top", "/sites/b/x.aspx#top".GetAbsoluteUri(page).ToString());
            Assert.Equal("http://www.example.com/", "www.example.com".GetAbsoluteUri(page).ToString());
            Assert.Equal("http://localhost:8080/sites/a/my%20page.aspx", "http://localhost:8080/sites/a/my%20page.aspx".GetAbsoluteUri(page).AbsoluteUri);
            Assert.Null("http://bad host/".GetAbsoluteUri(page));
            Assert.Null(string.Empty.GetAbsoluteUri(page));
        }

        [Fact]
        public void MappingPatternsAreRooted()
        {
            Assert.Equal("/sites/a", "sites/a/".MakeRooted());
            Assert.Equal("/sites/a", "/sites/a".MakeRooted());
            Assert.Equal(string.Empty, "/".MakeRooted());
        }

        [Fact]
        public void CsvCellsWithCommasOrQuotesAreQuoted()
        {
            var file = Path.GetTempFileName();
            CSVReportHelper.AppendRow(file, "a,b", "say \"hi\"", null, "plain", "ts");

            Assert.Equal("ts,\"a,b\",\"say \"\"hi\"\"\",,plain" + Environment.NewLine, File.ReadAllText(file));
        }

        [Fact]
        public void AdditionalInfoIsAppended()
        {
            var record = new ReportRecord { AdditionalInfo = "Site page" };
            record.AdditionalInfo = "HTTP Status 404";

            Assert.Equal("Site page; HTTP Status 404", record.AdditionalInfo);
        }
    }
}
