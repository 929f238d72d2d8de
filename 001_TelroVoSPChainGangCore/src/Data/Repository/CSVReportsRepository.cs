/*
 * Creates reports as CSV files in the process temp folder, while listing stored reports from the
 * reports list through RepositoryBase. CreateNewReport writes a header row and returns the file
 * path. AddReportRecord returns a ReportFileRecord that carries that path.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using Microsoft.SharePoint;
using TelroVo.SPChainGang.Core.Constants;
using TelroVo.SPChainGang.Core.Data.Entity;
using TelroVo.SPChainGang.Core.Util;

namespace TelroVo.SPChainGang.Core.Data.Repository
{
    internal class CSVReportsRepository : RepositoryBase<ReportRecord>, IReportsRepository<string, ReportFileRecord>
    {
        public CSVReportsRepository(SPWeb web) : base(web, GlobalConstants.ReportsListName)
        {
        }

        /// <summary>
        /// Uses the root web, so the reports list is resolved at the site-collection root.
        /// </summary>
        public CSVReportsRepository(SPSite site) : base(site.RootWeb, GlobalConstants.ReportsListName)
        {
        }

        public string CreateNewReport(string reportName)
        {
            string path = System.IO.Path.GetTempPath();
            // GetTempPath ends with a separator, so "scan1" becomes "<temp>\scan1.csv". If the
            // file already exists, the header is appended to it again rather than replacing it.
            string logFile = path + reportName + ".csv";

            FillReportHeader(logFile);
            return logFile;
        }

        private static void FillReportHeader(string reportFileName)
        {
            // CSVReportHelper writes the time-stamp argument first. The header therefore reads
            // "Time stamp,Origin,Detected,Replacement,Additional info", the same order as the data
            // rows.
            CSVReportHelper.AppendRow(reportFileName, "Origin", "Detected", "Replacement", "Additional info", "Time stamp");
        }

        public List<ScanReport> GetAllReports()
        {
            // Returns only items whose content type is Document, each wrapped as a ScanReport.
            SPListItemCollection folders = listResolver.List.GetItems(
                new SPQuery {
                    Query = JohnHolliday.Caml.Net.CAML.Where(
                                JohnHolliday.Caml.Net.CAML.Eq(
                                    JohnHolliday.Caml.Net.CAML.FieldRef("ContentType"), 
                                    JohnHolliday.Caml.Net.CAML.Value("Document"))) }
                );
            var list = new List<ScanReport>(folders.Count);

            list.AddRange(folders.Cast<SPListItem>()
                .Select(folder => new ScanReport(folder)).ToList());

            return list;
        }

        public ReportFileRecord AddReportRecord(string reportFolder)
        {
            // This only stores the path; nothing is written to the file here.
            return new ReportFileRecord { CurrentFile = reportFolder };
        }

    }
}
