/*
 * Runs several scanners over one web in turn. The base constructor provides the report file name
 * and the mappings, which are passed to a list scanner and a pages scanner so both write to one
 * report with one set of mappings. A failing scanner is logged and the next one still runs; only
 * OutOfMemoryException ends the whole scan.
 */
namespace TelroVo.SPChainGang.Core.ObjectScanners
{
    using System;
    using System.Collections.Generic;
    using Microsoft.SharePoint;
    using TelroVo.SPChainGang.Core.Constants;
    using TelroVo.SPChainGang.Core.Data.Entity;
    using TelroVo.SPChainGang.Core.Data.Repository;
    using TelroVo.SPChainGang.Core.Util;

    /// <summary>
    /// Enclosed scanners which handle/scan different type of objects.
    /// </summary>
    public class CompositeScanner : ScannerBase
    {
        /// <summary>
        /// The list order is the run order: lists first, then pages.
        /// </summary>
        List<ScannerBase> scanners = new List<ScannerBase>();

        public CompositeScanner(string name, SPSite targetSiteCollection, Guid configurationListId, JobMode mode, Guid jobId)
            : base(name, targetSiteCollection, configurationListId, mode, jobId)
        {
            scanners.Add(new SiteListsScanner(targetSiteCollection, configurationListId, mode, jobId, ReportTempFilename, Mappings));
            scanners.Add(new SitePagesScanner(targetSiteCollection, configurationListId, mode, jobId, ReportTempFilename, Mappings));
        }

        public override void Scan(SPWeb web)
        {
            foreach (ScannerBase scanner in scanners)
            {
                try
                {
                    // Pending finalizers run and a full collection happens before each scanner, so
                    // memory held by objects from the previous scanner can be reclaimed.
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    scanner.Scan(web);
                }
                catch (OutOfMemoryException)
                {
                    // Rethrown so running out of memory ends the scan instead of being logged and
                    // followed by the next scanner.
                    throw;
                }
                catch (Exception e)
                {
                    // The scanner appears through its ToString, which is its type name unless
                    // overridden.
                    Logger.LogError(JobId, String.Format("Scanner '{0}' crashed.", scanner), e);
                }
            }
        }
    }
}
