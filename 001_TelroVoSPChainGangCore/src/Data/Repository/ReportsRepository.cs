/*
 * Stores scan reports in the links list of the given web or root web. Each report is a folder
 * holding report record items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using TelroVo.SPChainGang.Core.Constants;
using TelroVo.SPChainGang.Core.Util;
using JohnHolliday.Caml.Net;
using TelroVo.SPChainGang.Core.Data.Entity;
using TelroVo.SPChainGang.Core.ExtensionMethods;

namespace TelroVo.SPChainGang.Core.Data.Repository
{
    internal class ReportsRepository : RepositoryBase<ReportRecord>, IReportsRepository<SPListItem, ReportRecord>
    {
        public ReportsRepository(SPWeb web) : base(web, GlobalConstants.ReportsListName)
        {
        }

        public ReportsRepository(SPSite site) : base(site.RootWeb, GlobalConstants.ReportsListName)
        {
        }

        /// <summary>
        /// Puts the folder at the list root under a name with invalid characters stripped, while
        /// Title keeps the full report name.
        /// </summary>
        public SPListItem CreateNewReport(string reportName)
        {
            var reportsList = listResolver.List;

            SPListItem item = reportsList.OptimizedAddItem(string.Empty, SPFileSystemObjectType.Folder, LinkHelpers.StripInvalidCharacters(reportName));

            item[SPBuiltInFieldId.Title] = reportName;
            item.Update();

            return item;
        }

        /// <summary>
        /// Adds a file-type item at the folder's server-relative URL and maps it to a ReportRecord
        /// without calling Update on it.
        /// </summary>
        public ReportRecord AddReportRecord(SPListItem reportFolder)
        {
            return Map(reportFolder.ListItems.Add(reportFolder.Folder.ServerRelativeUrl, SPFileSystemObjectType.File));
        }

        public List<ScanReport> GetAllReports()
        {
            var reportsList = listResolver.List;
            // Selects only folder items, so the result holds one ScanReport per report folder and
            // none of the records inside them.
            var findFolders = new SPQuery { Query = CAML.Where(CAML.Eq(CAML.FieldRef("ContentType"), CAML.Value("Folder"))) };

            var folders = reportsList.GetItems(findFolders);

            var res = new List<ScanReport>(folders.Count);

            res.AddRange(folders.Cast<SPListItem>().ToList().Select(folder => new ScanReport(folder)));

            return res;
        }

    }
}
