/*
 * Walks a web's folder tree from its root folder and checks each content file: its body is scanned
 * for links and, for .aspx pages, its Web Parts as well. Files in Publishing Pages libraries are
 * skipped. Subfolders are scanned recursively, and a failure inside one subfolder is logged while
 * the walk moves on to the next.
 */
namespace TelroVo.SPChainGang.Core.ObjectScanners
{
    using System;
    using System.Collections.Generic;
    using Microsoft.SharePoint;
    using Constants;
    using Data.Entity;
    using Util;

    /// <summary>
    /// Checks file contents and Web Parts of site files outside the Publishing pages libraries
    /// </summary>
    internal class SitePagesScanner : ScannerBase
    {
        public SitePagesScanner(SPSite targetSiteCollection, Guid configurationListId, JobMode mode, Guid jobId, string reportFolder, List<ConfigurationMapping> mappings)
            : base(targetSiteCollection, configurationListId, mode, jobId, reportFolder, mappings)
        {
        }

        public override void Scan(SPWeb web)
        {
            // The web URL is passed down so each file's absolute URI can be built from its
            // server-relative URL.
            ScanFilesRecursive(web.RootFolder, web.Url);
        }

        private void ScanFilesRecursive(SPFolder folder, string webUrl)
        {
            SPFileCollection files = folder.Files;

            // Count is read once, and the collection is indexed instead of enumerated.
            for (int i = 0, count = files.Count; i < count; i++)
            {
                SPFile file = files[i];

                if (file == null)
                    continue;

                // The null check on file.Item keeps files without a list item out of the
                // Publishing Pages test.
                if (file.InDocumentLibrary && file.Item != null && ScannerBase.IsPublishingPages(file.Item.ParentList))
                {
                    continue;
                }
                else if (ScannerBase.IsContentFile(file.Name))
                {
                    // The same URI is passed to both the content scan and the Web Part scan.
                    var fileUri = Util.LinkHelpers.MakeUri(webUrl, file.ServerRelativeUrl);
                    ScanFileContents(file, fileUri);

                    if (ScannerBase.IsAspxFile(file.Name))
                    {
                        ScanWebParts(file, fileUri);
                    }
                }
            }

            // Errors from files directly in this folder reach the caller. Errors in a subfolder
            // are caught per subfolder, so one failing subfolder does not stop its siblings.
            foreach (SPFolder subFolder in folder.SubFolders)
            {
                try
                {
                    ScanFilesRecursive(subFolder, webUrl);
                }
                catch (Exception e)
                {
                    Logger.LogError(JobId, "Scan subfolder failed", e);
                }
            }
        }
    }
}
