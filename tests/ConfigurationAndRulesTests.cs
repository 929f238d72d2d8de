/*
 * Calls link resolution, mapping-pattern rooting and CSV row writing directly, with no farm or web
 * host involved.
 */
using System;
using System.IO;
using TelroVo.SPChainGang.Core.ExtensionMethods;
using TelroVo.SPChainGang.Core.Util;
using Xunit;

namespace TelroVo.SPChainGang.Tests
{
    public class ConfigurationAndRulesTests
    {
        [Fact]
        public void LinksResolveAgainstThePage()
        {
            var page = new Uri("http://localhost:8080/sites/a/Pages/p.aspx");

            Assert.Equal("http://localhost:8080/sites/a/Pages/b.aspx", "b.aspx".GetAbsoluteUri(page).ToString());
            Assert.Equal("http://localhost:8080/sites/b/x.aspx#top", "/sites/b/x.aspx#top".GetAbsoluteUri(page).ToString());
            // A bare host name without a scheme is taken as an http host, not as a path relative
            // to the page.
            Assert.Equal("http://www.example.com/", "www.example.com".GetAbsoluteUri(page).ToString());
            Assert.Equal("http://localhost:8080/sites/a/my%20page.aspx", "http://localhost:8080/sites/a/my%20page.aspx".GetAbsoluteUri(page).AbsoluteUri);
            // An unparsable URL and an empty string both give null rather than throwing.
            Assert.Null("http://bad host/".GetAbsoluteUri(page));
            Assert.Null(string.Empty.GetAbsoluteUri(page));
        }

        [Fact]
        public void MappingPatternsAreRooted()
        {
            Assert.Equal("/sites/a", "sites/a/".MakeRooted());
            Assert.Equal("/sites/a", "/sites/a".MakeRooted());
            // Slashes are trimmed on both sides, so the root alone gives an empty string.
            Assert.Equal(string.Empty, "/".MakeRooted());
        }

        [Fact]
        public void CsvCellsWithCommasOrQuotesAreQuoted()
        {
            var file = Path.GetTempFileName();
            CSVReportHelper.AppendRow(file, "a,b", "say \"hi\"", null, "plain", "ts");

            // The last argument, the timestamp, becomes the first column. A null gives an empty
            // cell, and cells with commas or quotes are wrapped in quotes with inner quotes
            // doubled.
            Assert.Equal("ts,\"a,b\",\"say \"\"hi\"\"\",,plain" + Environment.NewLine, File.ReadAllText(file));
        }
    }
}
