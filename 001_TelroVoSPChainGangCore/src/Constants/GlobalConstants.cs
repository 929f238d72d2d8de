/*
 * Holds shared names, message templates, the list template id and the feature id, plus precomputed
 * text patterns. The timestamp pattern is built from the current culture, and the two compiled
 * regexes pull link targets out of HTML markup and plain text.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;

namespace TelroVo.SPChainGang.Core.Constants
{
    public static class GlobalConstants
    {
        public const string ReportFolderNamePattern = "Report for the scan '{0}' started in mode '{1}' on {2}";
        public const string LogEntryTemplate = "[{0}] SPChainGang job {1}: {2}";
        public const string LogExceptionTemplate = "[{0}] SPChainGang exception in job {1}: {2} ({3})";
        public const string ChainGangJobNameTemplate = "SPChainGangJob (created on {0})";
        public const string ImmediateRunJobNameTemplate = "Immediate Scan for {0}";
        public const int ConfigurationListTemplateId = 10101;
        public const string ReportsListName = "SPChainGang Links";
        public const string ReportsLibraryName = "SPChainGang Reports";

        public static readonly Guid SPChainGangListTemplatesFeatureId = new Guid("{B1496B37-046E-4A57-8C07-21F1CCB03AB4}");

        public static readonly SPQuery EmptyQuery = new SPQuery { Query = "0" };

        /// <summary>
        /// Joins the culture's short date and long time patterns with one space, and this is
        /// captured when the class is first used.
        /// </summary>
        private static readonly string cultureSpecificPattern = string.Format("{0} {1}", CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern, CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern);

        /// <summary>
        /// Adds milliseconds right after the seconds specifier, so "M/d/yyyy h:mm:ss tt" becomes
        /// "M/d/yyyy h:mm:ss.fff tt".
        /// </summary>
        public static readonly string TimeStampPattern = cultureSpecificPattern.Insert(cultureSpecificPattern.LastIndexOf("ss") + 2, ".fff");

        /// <summary>
        /// The named group a records an anchor tag, and the conditional then expects href for
        /// anchors and src for images; url captures a double-quoted, single-quoted or unquoted
        /// value.
        /// </summary>
        public static readonly Regex UriMapper = new Regex("(?:(?'a'<a)|<img)\\s+.*?(?(a)href|src)\\s*=\\s*(?:\"(?<url>[^\"]*)\"|'(?<url>[^']*)'|(?<url>[^\\s>]+)).*?>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// An optional =" or =' prefix makes url run to the matching closing quote; otherwise url
        /// takes word characters and then the listed URL punctuation.
        /// </summary>
        public static readonly Regex UrlMapper = new Regex("(?:(?'dblquote'=\")|(?'quote'='))?(?<url>https?://(?(dblquote)[^\"]*|(?(quote)[^']*|([\\w+?\\.\\w+])+([a-zA-Z0-9\\~\\!\\@\\#\\$\\%\\^\\&\\*\\(\\)_\\-\\=\\+\\\\\\/\\?\\.\\:\\;\\,]*)?)))", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }
}
