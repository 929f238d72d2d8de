using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using Microsoft.Office.Excel.WebUI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Publishing.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using TelroVo.SPChainGang.Core.Configuration;
using TelroVo.SPChainGang.Core.Constants;
using TelroVo.SPChainGang.Core.Data.Entity;
using TelroVo.SPChainGang.Core.Data.Repository;
using TelroVo.SPChainGang.Core.ExtensionMethods;
using TelroVo.SPChainGang.Core.Util;

namespace TelroVo.SPChainGang.Core.ObjectScanners {
    /// <summary>
    /// Class that should be inherited by entities working with URLs:
    /// error checkers, updaters, etc.
    /// </summary>
    public abstract class ScannerBase : IDisposable {
        // same checks may appear in the same page multiple times, so a simple optimization that helps
        // to solve this problem:
        // store key-values of checked URLs along with the result to avoid multiple checks.
        // in the UpdateLinks mode we still might need to check the mappings for other links.
        // The result is stored in context and the flag is set if the link is broken
        private readonly Hashtable checkedBrokenLinks = new Hashtable();

        private readonly ConfigurationRepository configRepo;

        // Reports library repository
        private readonly CSVReportsRepository reportsRepo;

        // Configuration settings
        private readonly ConfigurationSettings configuration;

        // Mode in which the scanner works (scan links or update links)
        protected readonly JobMode OperationMode;

        // Job ID used for log traces
        protected static Guid JobId;

        // SharePoint site collection to be scanned/updated
        protected SPSite targetSiteCollection;

        // flag is used to differetiate between lazy-loaded and eger loaded mappings
        private bool mappingsLoaded;
        private List<ConfigurationMapping> mappings;

        public string ReportTempFilename { get; private set; }

        /// <summary>
        /// Mappings lazy-loading (loads once on demand)
        /// </summary>
        protected List<ConfigurationMapping> Mappings {
            get {
                // The mappings are loaded once per scanner, so edits to the configuration list
                // during a scan are not seen.
                if (!mappingsLoaded) {
                    mappings = configRepo.GetConfigurationMapping();
                    mappingsLoaded = true;
                }
                return mappings;
            }
        }

        /// <summary>
        /// Creates a scanner object that would be used to scan
        /// for broken links or update links. Mapping configuration is loaded on demand.
        /// </summary>
        /// <param name="name">Name used to identify the report file</param>
        /// <param name="targetSiteCollection">SPSite object that represents the site collection to be scanned</param>
        /// <param name="mode">Mode in which the Scanner would work (scan links or update links)</param>
        /// <param name="jobId">Current job ID (used for log traces)</param>
        /// <param name="configurationListId"></param>
        protected ScannerBase(string name, SPSite targetSiteCollection, Guid configurationListId, JobMode mode,
                              Guid jobId)
            : this(targetSiteCollection, configurationListId, mode, jobId) {
            // Temporary name doesn't reflect the exact name of the report file,
            // so a new file is kept for every report.
            string reportName = string.Format(GlobalConstants.ReportFolderNamePattern, name,
                                              OperationMode.ToFriendlyString(),
                                              DateTime.Now.ToString(GlobalConstants.TimeStampPattern));
            // Characters that cannot appear in a file name, such as the ':' in the timestamp, are
            // replaced with '-' so that the report file can be created.
            var sb = new StringBuilder(reportName);
            foreach (char invalidChar in Path.GetInvalidFileNameChars()) {
                sb.Replace(invalidChar, '-');
            }
            // Each scan gets its own report file through this constructor. The other constructor
            // reuses a report that the caller passes in.
            ReportTempFilename = reportsRepo.CreateNewReport(sb.ToString());
        }

        /// <summary>
        /// Creates a scanner object that would be used to scan
        /// for broken links or update links, with more initialized upon creation
        /// </summary>
        /// <param name="targetSiteCollection">SPSite object that represents the site collection to be scanned</param>
        /// <param name="mode">Mode in which the Scanner would work (scan links or update links)</param>
        /// <param name="jobId">Current job ID (used for log traces)</param>
        /// <param name="configurationListId"></param>
        /// <param name="reportFolder"></param>
        /// <param name="mappings"></param>
        protected ScannerBase(SPSite targetSiteCollection, Guid configurationListId, JobMode mode, Guid jobId,
                              string reportFolder, List<ConfigurationMapping> mappings)
            : this(targetSiteCollection, configurationListId, mode, jobId) {
            ReportTempFilename = reportFolder;
            // Mappings passed in here stop the lazy loader from querying the configuration list.
            this.mappings = mappings;
            mappingsLoaded = true;
        }

        private ScannerBase(SPSite targetSiteCollection, Guid configurationListId, JobMode mode, Guid jobId) {
            // the scanner might operate on the configuration of parent site collection(s)
            // always exists at the root web
            configRepo = new ConfigurationRepository(targetSiteCollection.RootWeb, configurationListId);
            // the reports library will always be root-web specific
            reportsRepo = new CSVReportsRepository(targetSiteCollection.RootWeb);
            OperationMode = mode;
            configuration = new ConfigurationSettings();
            // JobId is static, so the most recently built scanner sets it for every instance.
            JobId = jobId;
            this.targetSiteCollection = targetSiteCollection;
        }

        public abstract void Scan(SPWeb web);

        protected virtual string ProcessText(string text, Uri originPage, string additionalInfo) {
            return
                GlobalConstants.UrlMapper.Replace(
                    text, match => LinkEvaluator(match, originPage, additionalInfo));
        }

        protected virtual string ProcessHtml(string htmlText, Uri originPage, string additionalInfo) {
            return
                GlobalConstants.UriMapper.Replace(
                    htmlText, match => LinkEvaluator(match, originPage, additionalInfo));
        }

        protected virtual string ProcessLink(string oldLink, Uri originPage, string additionalInfo) {
            try {
                if (string.IsNullOrEmpty(oldLink)) {
                    // nothing to do here
                    return oldLink;
                }

                var reportRecord = new ReportRecord {
                                                        DetectedLink = oldLink,
                                                        OriginPage = originPage.ToString(),
                                                        AdditionalInfo = additionalInfo
                                                    };

                Uri absoluteUri = oldLink.GetAbsoluteUri(originPage);
                if (absoluteUri == null) {
                    Logger.Log(JobId, "Incorrect URL '{0}' at '{1}'", oldLink, originPage);
                    return oldLink;
                }

                // Only http and https links are processed. Anything else that GetAbsoluteUri
                // resolves is passed through unchanged.
                if (absoluteUri.Scheme != Uri.UriSchemeHttp && absoluteUri.Scheme != Uri.UriSchemeHttps) {
                    // looks like some sort of a protocol handler
                    // or something that doesn't check out as a valid url
                    // NOTE: correctly formed HTML anchors are excluded by the reg exp, 
                    // which otherwise would also get here
                    return oldLink;
                }

                // Links to other hosts are returned as they are, so only same-host links are ever
                // checked or rewritten.
                if (!absoluteUri.Host.EqualsByContent(originPage.Host)) {
                    // we do not touch this
                    return oldLink;
                }

                ConfigurationMapping mapping = GetMostQualifiedMapping(absoluteUri);

                // In check mode, a link that has a mapping but still responds is not reported. In
                // update mode every mapped link goes on to be rewritten.
                if (mapping == null
                    || (OperationMode == JobMode.CheckBrokenLinks && !IsLinkBroken(absoluteUri, reportRecord))) {
                    // all is good in this case - nothing to do really
                    return oldLink;
                }
                reportRecord.AdditionalInfo = string.Format("Mapping {0}", mapping.Id);

                // When external-only updating is configured, a link is left alone if its own page
                // also falls under a mapping.
                if (configuration.UpdateExternalLinksOnly
                    && GetMostQualifiedMapping(originPage) != null) {
                    // do not update links found on internal pages pointing to internal pages
                    return oldLink;
                }

                // this is inefficient. however this would only happen when scanner is in Update mode...
                // otherwise we dont even get here.
                // NOTE: this way the port number (if any) will be lost
                string newLink = oldLink;
                if (OperationMode == JobMode.UpdateLinks
                    && !mapping.NewUrlPattern.IsNullOrEmpty()) {
                    // NOTE: this is internal LocalPath property by design, it is never supposed to contain a scheme
                    var newLocalPath = new StringBuilder(absoluteUri.LocalPath);
                    // Swaps the rooted old prefix for the rooted new prefix in the local path
                    // only; for example, with "sites/a" mapped to "sites/b", "/sites/a/p.aspx"
                    // becomes "/sites/b/p.aspx". GetMostQualifiedMapping has already checked that
                    // the path starts with the old prefix, so the removed length always fits.
                    newLocalPath.Remove(0, mapping.OldUrlPattern.MakeRooted().Length).Insert(0,
                                                                                             mapping.
                                                                                                 NewUrlPattern.
                                                                                                 MakeRooted());
                    // The link text may hold the path raw, percent-escaped or SharePoint-encoded.
                    // Each form is tried in turn, and a later form is tried only while the earlier
                    // ones left the link unchanged.
                    newLink = oldLink.Replace(absoluteUri.LocalPath, newLocalPath.ToString());
                    if (newLink.Equals(oldLink)) {
                        newLink = oldLink.Replace(Uri.EscapeUriString(absoluteUri.LocalPath),
                                                  Uri.EscapeUriString(newLocalPath.ToString()));
                    }
                    if (newLink.Equals(oldLink)) {
                        newLink =
                            oldLink.Replace(SPEncode.UrlEncodeAsUrl(absoluteUri.LocalPath),
                                            SPEncode.UrlEncodeAsUrl(newLocalPath.ToString()));
                    }
                    // This is the last fallback. The whole link is unescaped, rewritten and then
                    // encoded again, so its encoding may differ from the original link even where
                    // the path did not change.
                    if (newLink.Equals(oldLink)) {
                        newLink = Uri.UnescapeDataString(oldLink)
                            .Replace(absoluteUri.LocalPath, newLocalPath.ToString());
                        newLink = SPEncode.UrlEncodeAsUrl(newLink);
                    }
                    reportRecord.ReplacedWith = newLink;
                }
                // In scan mode every link that reaches this point is reported. In update mode only
                // links that actually change are reported.
                if (OperationMode != JobMode.UpdateLinks || NeedUpdate(newLink, oldLink)) {
                    Report(reportRecord);
                }
                return newLink;
            }
            catch (OutOfMemoryException) {
                throw;
            }
            catch (Exception ex) {
                Logger.LogError(JobId,
                                string.Format("Unable to process the link {0} found at {1}", oldLink, originPage),
                                ex);
                return oldLink;
            }
        }

        /// <summary>
        /// General reporting method
        /// </summary>
        protected virtual void Report(ReportRecord reportRecord) {
            ReportFileRecord record = reportsRepo.AddReportRecord(ReportTempFilename);

            record.LoadFrom(reportRecord);
            record.Update();
        }


        /// <summary>
        /// Goes through all the web parts on a page and processes the URLs inside them
        /// </summary>
        /// <param name="file"></param>
        /// <param name="pageUri"></param>
        protected void ScanWebParts(SPFile file, Uri pageUri) {
            ScanWebParts(file, pageUri, false);
        }


        /// <summary>
        /// Goes through all the web parts on a page and processes the URLs inside them
        /// </summary>
        /// <param name="file"></param>
        /// <param name="pageUri"></param>
        /// <param name="versioningEnabled"></param>
        protected void ScanWebParts(SPFile file, Uri pageUri, bool versioningEnabled) {
            var updateWebParts = OperationMode == JobMode.UpdateLinks;

            SPLimitedWebPartManager wpm = null; // the chewer of wps
            try {
                wpm = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
                SPLimitedWebPartCollection webparts = wpm.WebParts;
                foreach (System.Web.UI.WebControls.WebParts.WebPart wp in webparts) {
                    try {
                        if (wp is ContentEditorWebPart) {
                            var contentEditorWp = (ContentEditorWebPart)wp;
                            string contents = contentEditorWp.Content.InnerText;
                            string modifiedContents = ProcessHtml(contents, pageUri, wp.GetType().Name);
                            if (updateWebParts && NeedUpdate(modifiedContents, contents)) {
                                // update
                                var xmlDocument = new XmlDocument();
                                XmlElement element = xmlDocument.CreateElement("HtmlContent");
                                element.InnerText = modifiedContents;
                                contentEditorWp.Content = element;
                                // The change is also applied to the local instance so that the
                                // lambda can copy its Content into the collection that is actually
                                // saved. In the versioned path, that collection belongs to a new
                                // manager.
                                SaveChangesInWebPart(file, contentEditorWp.ID, wpm, webPartsCollection =>
                                                                                    ((ContentEditorWebPart)
                                                                                     webPartsCollection[
                                                                                         contentEditorWp.ID])
                                                                                        .Content =
                                                                                            contentEditorWp.Content,
                                                     versioningEnabled);
                            }
                        }
                        else if (wp is SummaryLinkWebPart) {
                            // same thing for summary link web parts
                            var summaryLinkWp = (SummaryLinkWebPart)wp;
                            string contents = summaryLinkWp.SummaryLinkStore;
                            string modifiedContents = ProcessHtml(contents, pageUri, wp.GetType().Name);
                            if (updateWebParts && NeedUpdate(modifiedContents, contents)) {
                                // update
                                summaryLinkWp.SummaryLinkStore = modifiedContents;
                                SaveChangesInWebPart(file, summaryLinkWp.ID, wpm, webPartsCollection =>
                                                                                  ((SummaryLinkWebPart)
                                                                                   webPartsCollection[
                                                                                       summaryLinkWp.ID])
                                                                                      .SummaryLinkStore =
                                                                                          summaryLinkWp.
                                                                                          SummaryLinkStore,
                                                     versioningEnabled);
                            }
                        }
                        else if (wp is PageViewerWebPart) {
                            // this is a unique type of web parts that displays a page inside itself via iframe..
                            var pageViewerWp = (PageViewerWebPart)wp;
                            string url = pageViewerWp.ContentLink;
                            try {
                                // let's open recursively
                                SPWeb localWeb = file.ParentFolder.ParentWeb;
                                Uri urlToResource = url.GetAbsoluteUri(new Uri(localWeb.Url));
                                // Only pages inside the current site collection are followed,
                                // which keeps the recursive scan from reaching foreign hosts.
                                if (urlToResource == null || !urlToResource.ToString().StartsWith(localWeb.Site.Url)) {
                                    continue;
                                }
                                using (var site = new SPSite(urlToResource.ToString())) {
                                    using (SPWeb innerWeb = site.OpenWeb()) {
                                        SPFile innerFile = innerWeb.GetFile(urlToResource.ToString());
                                        if (innerFile == null) {
                                            // old, broken link to another site
                                            continue;
                                        }
                                        // Only .aspx and .htm* files are scanned, because binary
                                        // content would be decoded as text.
                                        if (!IsContentFile(innerFile.Name)) {
                                            continue;
                                        }
                                        Uri innerFileLocation = LinkHelpers.MakeUri(innerWeb.Site.Url,
                                                                                    innerFile.ServerRelativeUrl);
                                        var innerVersioning = false;
                                        // this is safe and will reliably tell us whether the list has versioning enabled
                                        if (innerFile.InDocumentLibrary && innerFile.ParentFolder != null) {
                                            SPList parentList = innerWeb.Lists[innerFile.ParentFolder.ParentListId];
                                            innerVersioning = parentList != null && parentList.EnableVersioning;
                                        }
                                        ScanFileContents(innerFile, innerFileLocation, @"Page Viewer Web Part",
                                                         innerVersioning);
                                    }
                                }
                            }
                            catch (OutOfMemoryException) {
                                throw;
                            }
                            catch (Exception ex) {
                                Logger.LogError(JobId,
                                                string.Format("PageViewerWebPart: unable to get content under '{0}'",
                                                              url), ex);
                            }
                        }
                        else if (wp is ContentByQueryWebPart) {
                            var contentByQueryWebPart = (ContentByQueryWebPart)wp;
                            ProcessContentByQueryWebPart(pageUri, contentByQueryWebPart, wpm, file, versioningEnabled);
                        }
                        else if (wp is ExcelWebRenderer) {
                            var excelWebRenderer = (ExcelWebRenderer)wp;
                            string newWorkbookLocation = ProcessLink(excelWebRenderer.WorkbookUri, pageUri,
                                                                      @"Excel Web Access Web Part");
                            if (updateWebParts && NeedUpdate(newWorkbookLocation, excelWebRenderer.WorkbookUri)) {
                                // update
                                SaveChangesInWebPart(file, excelWebRenderer.ID, wpm,
                                                     webPartsCollection =>
                                                     ((ExcelWebRenderer)webPartsCollection[excelWebRenderer.ID])
                                                         .WorkbookUri = newWorkbookLocation,
                                                     versioningEnabled);
                            }
                        }
                    }
                    catch (Exception ex) {
                        Logger.LogError(JobId,
                                        string.Format("Unable to scan web part {0} on page {1}", wp.Title, pageUri),
                                        ex);
                    }
                    finally {
                        // Each web part is disposed even when scanning it fails. A failure in one
                        // part is logged and does not stop the scan of the others.
                        wp.Dispose();
                    }
                }
            }
            catch (OutOfMemoryException) {
                throw;
            }
            catch (Exception ex) {
                Logger.LogError(JobId, string.Format("Unable to scan web parts on page {0}", pageUri), ex);
            }
            finally {
                if (wpm != null) {
                    if (wpm.Web != null) {
                        wpm.Web.Dispose();
                    }
                    wpm.Dispose();
                }
            }
        }

        private void ProcessContentByQueryWebPart(Uri pageUri, ContentByQueryWebPart contentByQueryWebPart,
                                                  SPLimitedWebPartManager wpm, SPFile file, bool versioningEnabled) {
            // When no list is set, the web part only has a web URL to rewrite, and there is no
            // list to re-point.
            if (contentByQueryWebPart.ListGuid.IsNullOrEmpty()) {
                // no list - only the web url needs processing
                string newWebUrl = ProcessLink(contentByQueryWebPart.WebUrl, pageUri,
                                               @"Content By Query Web Part (web url)");
                if (OperationMode == JobMode.UpdateLinks && NeedUpdate(newWebUrl, contentByQueryWebPart.WebUrl)) {
                    SaveChangesInWebPart(file, contentByQueryWebPart.ID, wpm,
                                         webParts =>
                                         ((ContentByQueryWebPart)webParts[contentByQueryWebPart.ID]).WebUrl =
                                             newWebUrl, versioningEnabled);
                }
                return;
            }
            using (SPWeb web = targetSiteCollection.OpenWeb(contentByQueryWebPart.WebUrl)) {
                if (!web.Exists) {
                    // broken link? not our business
                    // just ignore...
                    return;
                }
                SPList list = GetReferencedList(contentByQueryWebPart, web);
                if (list == null) {
                    // could be deleted or any other reason
                    // nothing to do here
                    return;
                }
                string newWebUrl = ProcessLink(contentByQueryWebPart.WebUrl, pageUri,
                                               @"Content By Query Web Part (web url)");
                // The list link is processed only when the web URL itself changes. Because of
                // this, a list under an unchanged web is never reported.
                if (!NeedUpdate(newWebUrl, contentByQueryWebPart.WebUrl)) {
                    return;
                }
                string listUrl = list.DefaultViewUrl;
                string newListUrl = ProcessLink(listUrl, pageUri, @"Content By Query Web Part (list url)");
                if (OperationMode == JobMode.UpdateLinks && NeedUpdate(newListUrl, listUrl)) {
                    // The new list is resolved on the target site so that its ID can be stored. If
                    // the new list does not exist, this throws, and the error is logged by the
                    // caller for each web part.
                    using (var siteCollection = new SPSite(newListUrl.GetAbsoluteUri(new Uri(web.Url)).ToString())) {
                        using (SPWeb newWeb = siteCollection.OpenWeb()) {
                            SPList newList = newWeb.GetList(newListUrl);
                            SaveChangesInWebPart(file, contentByQueryWebPart.ID, wpm,
                                                 webParts => {
                                                     ((ContentByQueryWebPart)webParts[contentByQueryWebPart.ID])
                                                         .ListGuid = newList.ID.ToString();
                                                     ((ContentByQueryWebPart)webParts[contentByQueryWebPart.ID])
                                                         .WebUrl = newWebUrl;
                                                 },
                                                 versioningEnabled);
                        }
                    }
                }
            }
        }

        private SPList GetReferencedList(ContentByQueryWebPart contentByQueryWebPart, SPWeb web) {
            SPList result = null;
            try {
                // A GUID that is badly formed throws a FormatException, which is not caught here
                // and goes up to the per-web-part handler.
                var id = new Guid(contentByQueryWebPart.ListGuid);
                result = web.Lists[id];
            }
            catch (SPException) {
                // the list could not be found
            }
            return result;
        }


        protected static bool IsContentFile(String filename) {
            return IsAspxFile(filename) || IsHtmlFile(filename);
        }

        protected static bool IsAspxFile(String filename) {
            string extension = Path.GetExtension(filename) ?? string.Empty;
            // StartsWith also accepts extensions that continue after the base, such as ".aspx"
            // followed by extra characters. The same holds for ".htm" and ".html". Case is ignored.
            return extension.StartsWith(".aspx", StringComparison.OrdinalIgnoreCase);
        }

        protected static bool IsHtmlFile(String filename) {
            string extension = Path.GetExtension(filename) ?? string.Empty;
            return extension.StartsWith(".htm", StringComparison.OrdinalIgnoreCase);
        }

        protected static bool IsPublishingPages(SPList list) {
            if (list == null) {
                return false;
            }
            // Template 850 is the publishing pages library.
            return list.BaseTemplate.ToString() == "850";
        }

        // Simply attempting to save web part changes 
        // has been tried and attribute information seems to be lost

        private static void SaveChangesInWebPart(SPFile file, string webPartId, SPLimitedWebPartManager wpm,
                                                 Action
                                                     <SPLimitedWebPartCollection> updateWebPart,
                                                 bool versioningEnabled) {
            // The published state is read before the forced check-in, so that the file is
            // republished afterwards only if it was published to begin with.
            if (versioningEnabled) {
                bool publish = file.Item.Level ==
                               SPFileLevel.Published; //draft or published (published items have draft version too)
            // need to check in the file in case it was open in edit mode (multiple documents could be open by same user)
                ForceCheckIn(file);
                // checking out here prevents errors on Save()
                if (file.CheckOutType != SPFile.SPCheckOutType.None) {
                    return;
                }
                file.CheckOut();

                // this is done as to make sure that auto saving upon closing the temporary WebPartManager object doesn't result in errors
                // the web part is not re-created in the objectage below and should not be touched by anything but the "parent" WebPartManager
                using (SPLimitedWebPartManager wpmToClose = file.GetLimitedWebPartManager(PersonalizationScope.Shared)) {
                    // The manager's Web is disposed here by hand, and the same is done in
                    // ScanWebParts.
                    SPWeb web = wpmToClose.Web;
                    try {
                        SPLimitedWebPartCollection webParts = wpmToClose.WebParts;
                        updateWebPart.Invoke(webParts);
                        wpmToClose.SaveChanges(webParts[webPartId]);
                    }
                    finally {
                        if (web != null) {
                            web.Dispose();
                        }
                    }
                }

                file.CheckIn("The links were updated by SPChainGang");
                if (publish) {
                    file.Publish("The file was re-published by SPChainGang");
                }
            }
            else {
                SPLimitedWebPartCollection webPartsCollection = wpm.WebParts;
                updateWebPart.Invoke(webPartsCollection);
                wpm.SaveChanges(webPartsCollection[webPartId]);
            }
        }

        private static void SaveChangesInFile(SPFile file, bool versioningEnabled, byte[] content) {
            if (versioningEnabled) {
                bool publish = file.Item.Level ==
                               SPFileLevel.Published; //draft or published (published items have draft version too)
                // need to check in the file in case it was open in edit mode (multiple documents could be open by same user)
                ForceCheckIn(file);
                // checking out here prevents errors on Save()
                if (file.CheckOutType != SPFile.SPCheckOutType.None) {
                    return;
                }
                file.CheckOut();
                file.SaveBinary(content);
                file.Update();
                file.CheckIn("The links were updated by SPChainGang");
                if (publish) {
                    file.Publish("The file was re-published by SPChainGang");
                }
            }
                // versioning is not enabled and file update is simple
            else {
                file.SaveBinary(content);
                file.Update();
            }
        }

        private static void ForceCheckIn(SPFile file) {
            if (file.CheckOutType != SPFile.SPCheckOutType.None) {
                // Checked in, not undone, so that the pending changes of whoever has the file
                // checked out are kept.
                file.CheckIn("Checked in by SPChainGang before the links were updated");
            }
        }

        private string LinkEvaluator(Match match, Uri originPage, string additionalInfo) {
            string matchUrl = match.Groups["url"].Value;
            // An empty url group yields an empty string, which replaces the whole match.
            return !matchUrl.IsNullOrEmpty()
                       ? match.Value.Replace(matchUrl, ProcessLink(matchUrl, originPage, additionalInfo))
                       : matchUrl;
        }

        private ConfigurationMapping GetMostQualifiedMapping(Uri link) {
            if (link == null) {
                return null;
            }
            return
                Mappings.Where(
                    mapping => {
                        if (mapping.OldUrlPattern.IsNullOrEmpty() && mapping.NewUrlPattern.IsNullOrEmpty()) {
                            return false;
                        }
                        string localPath = link.LocalPath;
                        string oldUrl = mapping.OldUrlPattern.MakeRooted();
                        // The prefix has to end on a path-segment boundary, so "/sites/a" matches
                        // "/sites/a" and "/sites/a/x" but not "/sites/ab". Mappings with both
                        // patterns empty are skipped.
                        return localPath.StartsWith(oldUrl, StringComparison.InvariantCultureIgnoreCase)
                               && (localPath.Length == oldUrl.Length || localPath[oldUrl.Length] == '/');
                    }).
                    Max();
        }

        private bool IsLinkBroken(Uri urlToCheck, ReportRecord reportRecord) {
            // Results are keyed on the absolute URI text, so the same link found again anywhere
            // during this scanner's lifetime is not requested a second time.
            string resultKey = urlToCheck.ToString();
            if (checkedBrokenLinks.ContainsKey(resultKey)) {
                // previously checked, known status
                reportRecord.AdditionalInfo = "Duplicate";
                return (bool)checkedBrokenLinks[resultKey];
            }
            bool result = false;
            if (urlToCheck.Scheme == Uri.UriSchemeHttp || urlToCheck.Scheme == Uri.UriSchemeHttps) {
                // check the global http-accessable url
                var request = (HttpWebRequest)WebRequest.Create(urlToCheck);
                if (!configuration.BrokenLinksCheckUsername.IsNullOrEmpty()) {
                    var credentials = new NetworkCredential(configuration.BrokenLinksCheckUsername,
                                                            configuration.BrokenLinksCheckPassword,
                                                            configuration.BrokenLinksCheckDomain);
                    request.CookieContainer = new CookieContainer();
                    request.Credentials = credentials;
                    // Redirects are followed only when no credentials are configured. With
                    // credentials, a redirect response is taken as the final answer.
                    request.AllowAutoRedirect = false;
                }
                else {
                    Logger.Log(JobId,
                               "Processing in Broken Links Check mode with no impersonation for the requests (no credentials in config)");
                    request.Credentials = CredentialCache.DefaultNetworkCredentials;
                }
                HttpWebResponse response = null;
                try {
                    // Any WebException, including a 4xx or 5xx status, marks the link as broken. A
                    // WebException that carries no response, such as a host that does not resolve
                    // or a time-out, is reported with its message.
                    response = (HttpWebResponse)request.GetResponse();
                    response.Close();
                }
                catch (WebException ex) {
                    reportRecord.AdditionalInfo = ex.Response == null
                                                      ? ex.Message
                                                      : string.Format("HTTP Status {0}",
                                                                      (int)((HttpWebResponse)ex.Response).StatusCode);
                    result = true;
                }
                finally {
                    if (response != null) {
                        response.Close();
                    }
                }
            }
            // Non-http schemes are cached as not broken, because result stays false for them.
            checkedBrokenLinks.Add(resultKey, result);
            return result;
        }

        protected void ScanFileContents(SPFile file, Uri fileLocation) {
            ScanFileContents(file, fileLocation, null, false);
        }

        protected void ScanFileContents(SPFile file, Uri fileLocation, bool versioningEnabled) {
            ScanFileContents(file, fileLocation, null, versioningEnabled);
        }

        protected void ScanFileContents(SPFile file, Uri fileLocation, string info, bool versioningEnabled) {
            string fileContents = string.Empty;
            try {
                // The stream is read with StreamReader's default encoding detection, and the
                // result is always written back as UTF-8.
                using (var sr = new StreamReader(file.OpenBinaryStream())) {
                    fileContents = sr.ReadToEnd();
                }
            }
            catch (OutOfMemoryException) {
                throw;
            }
            catch (Exception ex) {
                Logger.LogError(JobId, string.Format("Error reading file {0} ({1})", file.Title, fileLocation), ex);
            }
            // Files that are empty or cannot be read are skipped without being written.
            if (fileContents.IsNullOrEmpty()) {
                return;
            }
            try {
                string newFileContents = ProcessText(fileContents, fileLocation, info ?? @"Site page");

                if (NeedUpdate(newFileContents, fileContents)) {
                    // This is UTF8Encoding with no BOM emitted by GetBytes, so the saved file
                    // never gains a byte order mark.
                    var utf8 = new UTF8Encoding();
                    byte[] data = utf8.GetBytes(newFileContents);
                    SaveChangesInFile(file, versioningEnabled, data);
                }
            }
            catch (OutOfMemoryException) {
                throw;
            }
            catch (Exception ex) {
                Logger.LogError(JobId, string.Format("Error updating file {0} ({1})", file.Title, fileLocation), ex);
            }
        }

        public void Dispose() {
            try {
                // The reports repository is disposed even if disposing the configuration
                // repository throws.
                configRepo.Dispose();
            }
            finally {
                reportsRepo.Dispose();
            }
        }

        /// <summary>
        /// Compares new and old strings to determine whether a page needs update
        /// </summary>
        /// <param name="newContent"></param>
        /// <param name="oldContent"></param>
        /// <returns></returns>
        protected static bool NeedUpdate(string newContent, string oldContent) {
            // An empty or null result never counts as a change, so processing can never blank out
            // content.
            return !newContent.IsNullOrEmpty() && !newContent.Equals(oldContent);
        }
    }
}
