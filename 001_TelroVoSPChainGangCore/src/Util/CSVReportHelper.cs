/*
 * Appends one CSV row per call to a report file, quoting cells where needed. The five-value
 * overload stamps the row with the current time in GlobalConstants.TimeStampPattern. Both
 * overloads end in a single File.AppendAllText call, which creates the file if it is absent. Rows
 * always put the time stamp first, then origin, detected, replacement and additional info.
 */
using System;
using System.IO;
using System.Text;

namespace TelroVo.SPChainGang.Core.Util
{
    using TelroVo.SPChainGang.Core.Constants;

    public static class CSVReportHelper
    {
        public static string CSV_SEPARATOR = ",";
        public static string DOUBLE_QUOTES = "\"";
        /// <summary>
        /// This is the escaped form of one quote inside a quoted cell.
        /// </summary>
        public static string CSV_DOUBLE_QUOTES = "\"\"";

        public static void AppendRow(string file, string origin, string detected, string replacement, string additionalInfo)
        {
            // DateTime.Now gives local time, not UTC.
            AppendRow(file, origin, detected, replacement, additionalInfo, DateTime.Now.ToString(GlobalConstants.TimeStampPattern));
        }

        public static void AppendRow(string file, string origin, string detected, string replacement, string additionalInfo, string timeStamp)
        {
            var listOfValues = GenerateRowString(origin, detected, replacement, additionalInfo, timeStamp);
            // Each call opens the file, appends the row and closes it again.
            File.AppendAllText(file, listOfValues);
        }

        private static string GenerateRowString(string origin, string detected, string replacement, string additionalInfo, string dateTimeStamp)
        {
            var listOfValues = new StringBuilder();
            // The time stamp goes in the first column even though it is the last parameter.
            listOfValues.Append(CheckCSVCell(dateTimeStamp));
            listOfValues.Append(CSV_SEPARATOR);

            listOfValues.Append(CheckCSVCell(origin));
            listOfValues.Append(CSV_SEPARATOR);

            listOfValues.Append(CheckCSVCell(detected));
            listOfValues.Append(CSV_SEPARATOR);

            listOfValues.Append(CheckCSVCell(replacement));
            listOfValues.Append(CSV_SEPARATOR);

            listOfValues.Append(CheckCSVCell(additionalInfo));
            // Each row ends with Environment.NewLine, which is "\r\n" on Windows.
            listOfValues.Append(Environment.NewLine);
            return listOfValues.ToString();
        }

        /// <summary>
        /// Null or empty becomes an empty cell. A cell with a comma, quote or line break is wrapped
        /// and its quotes doubled: a"b becomes "a""b".
        /// </summary>
        private static string CheckCSVCell(string cellText)
        {
            if (String.IsNullOrEmpty(cellText)) return string.Empty;
            if (cellText.Contains(CSV_SEPARATOR) || cellText.Contains(DOUBLE_QUOTES) || cellText.IndexOfAny(new[] { '\r', '\n' }) >= 0)
            {
                // Quotes are doubled before the wrapping quotes are added; the other order would
                // double the wrapping quotes too.
                cellText = cellText.Replace(DOUBLE_QUOTES, CSV_DOUBLE_QUOTES);
                cellText = DOUBLE_QUOTES + cellText + DOUBLE_QUOTES;
            }
            return cellText;
        }
    }
}
