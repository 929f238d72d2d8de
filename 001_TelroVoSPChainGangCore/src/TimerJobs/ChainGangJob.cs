/*
 * Runs as a SharePoint timer job that scans every web in one site collection, writes the report
 * and log files, and emails a link to the report. The mode, site collection id, recipients and
 * configuration list id live in the job's property bag. Execute first waits until no other
 * instance is working on the same site collection, using the job progress value as a shared
 * marker. It then feeds each web to a CompositeScanner while stepping progress from 2 to 99,
 * uploads the report, and sends the email. The finally block sets progress to 100 in every case.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using TelroVo.SPChainGang.Core.Configuration;
using TelroVo.SPChainGang.Core.Constants;
using TelroVo.SPChainGang.Core.Data.Repository;
using JohnHolliday.Caml.Net;
using TelroVo.SPChainGang.Core.Data;
using TelroVo.SPChainGang.Core.Data.Entity;
using System.Threading;
using TelroVo.SPChainGang.Core.ObjectScanners;
using TelroVo.SPChainGang.Core.Util;
using System.IO;
using TelroVo.SPChainGang.Core.ExtensionMethods;

namespace TelroVo.SPChainGang.Core.TimerJobs
{
    public class ChainGangJob : SPJobDefinition
    {
        /// <summary>
        /// The progress levels mean: 1 holds the site collection, 2 starts the scan and 99 ends it;
        /// waiting instances report 0.
        /// </summary>
        private const int lockCheckPercent = 1;
        private const int scanStartPercent = 2;
        private const int scanEndPercent = 99;

        public ChainGangJob() : base()
        {
        }

        /// <summary>
        /// The internal name carries the creation timestamp with milliseconds, and Title holds the
        /// caller's title; Job lock type runs it on one server.
        /// </summary>
        public ChainGangJob(string title, SPWebApplication webApplication, SPServer server)
            : base(string.Format(GlobalConstants.ChainGangJobNameTemplate, DateTime.Now.ToString(GlobalConstants.TimeStampPattern)), webApplication, server, SPJobLockType.Job)
        {
            Title = title;
        }

        /// <summary>
        /// These properties are stored in the persisted Properties bag, so their values reach the
        /// timer service that runs Execute.
        /// </summary>
        public JobMode Operation 
        {
            get
            {
                return GetFromPropertyBag<JobMode>("JobMode");
            }

            set
            {
                PutInPropertyBag("JobMode", value);
            }
        }

        public Guid SiteCollectionId
        {
            get
            {
                return GetFromPropertyBag<Guid>("SiteCollectionId");
            }
            set
            {
                PutInPropertyBag("SiteCollectionId", value);
            }
        }

        public string EmailsToNotify
        {
            get
            {
                return GetFromPropertyBag<string>("EmailsToNotify");
            }

            set
            {
                PutInPropertyBag("EmailsToNotify", value);
            }
        }

        public Guid ConfigurationListId
        {
            get
            {
                return GetFromPropertyBag<Guid>("ConfigurationListId");
            }
            set
            {
                PutInPropertyBag("ConfigurationListId", value);
            }
        }

        /// <summary>
        /// A missing key gives default(T), meaning Guid.Empty or null; a stored value of another
        /// type makes the cast throw.
        /// </summary>
        private T GetFromPropertyBag<T>(string key)
        {
            if (Properties.ContainsKey(key))
            {
                return (T)Properties[key];
            }

            return default(T);
        }

        private void PutInPropertyBag(string key, object val)
        {
            if (Properties.ContainsKey(key))
            {
                Properties[key] = val;
            }
            else
            {
                Properties.Add(key, val);
            }
        }

        /// <summary>
        /// Opens the site only long enough to read the system account token, which Execute then
        /// uses to reopen the site with elevated rights.
        /// </summary>
        private SPUserToken GetSystemToken()
        {
            using (var site = new SPSite(SiteCollectionId))
            {
                return site.SystemAccount.UserToken;
            }
        }

        // The Execute method called by the SharePoint Timer Service to run the assigned work.
        public override void Execute(Guid targetInstanceId)
        {
            try
            {
                using (var siteCollection = new SPSite(SiteCollectionId, GetSystemToken()))
                {
                    WaitForOthers(siteCollection);

                    UpdateProgress(scanStartPercent);

                    Logger.Log(Id, "job ({2}) started on server {3} in mode {0} scanning the site collection under URL '{1}'", Operation, siteCollection.Url, Title, SPServer.Local.Name);

                    var scanner = new CompositeScanner(Title, siteCollection, ConfigurationListId, Operation, this.Id);

                    // AllWebs opens each web, so the finally block disposes each one after its
                    // scan, whether or not the scan succeeded.
                    var webs = siteCollection.AllWebs;
                    var webCount = webs.Count;
                    var webIndex = 0;

                    foreach (SPWeb web in webs)
                    {
                        try
                        {
                            scanner.Scan(web);
                        }
                        catch (OutOfMemoryException e)
                        {
                            LogCrash(e, web.Title, web.ID, web.Url);
                            // no reason to continue scanning
                            break;
                        }
                        catch (Exception e)
                        {
                            LogCrash(e, web.Title, web.ID, web.Url);
                        }
                        finally
                        {
                            web.Dispose();

                            // Integer progress for 4 webs: after web 1 it is 2 + 1*97/4 = 26, and
                            // after web 4 it is 2 + 97 = 99. A site with no webs never enters the
                            // loop, so webCount is never a zero divisor.
                            webIndex += 1;
                            // central admin abides by this job's percentage; show that the job is fairly close to finished. We want this to be accurate on any number of webs (even 1000); nail it only when its really done...
                            UpdateProgress(scanStartPercent + (webIndex * (scanEndPercent - scanStartPercent)) / webCount);
                        }
                    }

                    UpdateProgress(scanEndPercent);

                    Logger.Log(Id, "Completed job ({2}) on server {3}, was running in mode {0} scanning the site collection under URL '{1}'",
                       Operation, siteCollection.Url, Title, SPServer.Local.Name);

                    // The email goes out even when the upload fails; in that case the report URL
                    // is empty.
                    var reportUrl = UploadReport(scanner, siteCollection);

                    SendEmailNotification(siteCollection, reportUrl);
                }
            }
            finally 
            {
                // Reaching 100 also drops this run from RunningSameJobsCount, so a waiting
                // instance can go ahead even after a crash.
                UpdateProgress(100);
            }
        }

        private void LogCrash(Exception e, params object[] args)
        {
            Logger.LogError(Id, string.Format("Crashed while scanning '{0}' web (ID:{1}, URL:{2})", args), e);
        }

        /// <summary>
        /// Claims the site collection by raising progress to 1 when no other run is active, then
        /// counts again: a count of exactly one means only this run holds it. Otherwise progress
        /// goes back to 0, so this run is not counted by others, and the loop retries every 10
        /// seconds. Two runs that claim at the same moment both see 2, both back off, and both try
        /// again.
        /// </summary>
        private void WaitForOthers(SPSite siteCollection)
        {
            while (true)
            {
                var othersCount = RunningSameJobsCount(siteCollection);

                if (othersCount == 0)
                {
                    UpdateProgress(lockCheckPercent);
                    // It is possible that someone started a new instance of the job before we updated the progress
                    if (RunningSameJobsCount(siteCollection) == 1)
                    {
                        return;
                    }
                }

                UpdateProgress(0);
                Thread.Sleep(10000);
            }
        }

        private int RunningSameJobsCount(SPSite siteCollection)
        {
            // Only runs with progress strictly between 0 and 100 count, meaning runs that hold the
            // claim or are scanning, not those waiting at 0 or finished.
            return siteCollection.WebApplication.RunningJobs.Cast<SPRunningJob>()
                .Where(runningJob => runningJob.PercentageDone > 0 && runningJob.PercentageDone < 100)
                .Select(runningJob => runningJob.JobDefinition as ChainGangJob)
                .Where(job => job != null && job.SiteCollectionId == SiteCollectionId)
                .Count();
        }

        /// <summary>
        /// Skips sending when no recipients are set and only logs when the site has no email
        /// server. Any exception is logged, so a failed notification never fails the job.
        /// </summary>
        private void SendEmailNotification(SPSite targetSiteCollection, string reportUrl)
        {
            try
            {
                var settings = new ConfigurationSettings();

                if (!EmailsToNotify.IsNullOrEmpty())
                {
                    // The mail body template gets the friendly mode name, the site collection URL
                    // and the report URL as its three arguments.
                    var body = string.Format(settings.MailBodyTemplate, Operation.ToFriendlyString(), targetSiteCollection.Url, reportUrl);

                    if (SPUtility.IsEmailServerSet(targetSiteCollection.RootWeb))
                    {
                        SPUtility.SendEmail(
                            targetSiteCollection.RootWeb,
                            true,
                            false,
                            EmailsToNotify,
                            settings.MailSubject,
                            body);
                    }
                    else
                    {
                        Logger.Log(Id, string.Format("Email server is not configured for site: {0} ", targetSiteCollection.RootWeb.Url));
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError(Id, "Unable to send email", e);
            }
        }

        /// <summary>
        /// Uploads the report and the shared log file into a new folder of the reports library, and
        /// falls back to FTP when that fails. The entry in the links list is saved only when a
        /// report URL was obtained. Errors are logged and not rethrown, so the return value may be
        /// empty.
        /// </summary>
        private string UploadReport(ScannerBase scanner, SPSite targetSiteCollection)
        {
            string reportUrl = string.Empty;
            try
            {
                var settings = new ConfigurationSettings();
                var list = targetSiteCollection.RootWeb.Lists[GlobalConstants.ReportsListName];
                // Created before the upload, but it is saved only at the end, and only if a URL
                // came back.
                var itemAdded = list.Items.Add();

                // A temp file "C:\Temp\scan42.csv" gives folder "scan42" and stored file name
                // "report.csv".
                string reportName = Path.GetFileNameWithoutExtension(scanner.ReportTempFilename);
                string reportExt = Path.GetExtension(scanner.ReportTempFilename);
                string reportFileName = "report" + reportExt;
                // The log is read from the temp directory under the logger's file name and stored
                // next to the report as log.txt.
                string logFileName = Path.GetTempPath() + Logger.LOG_FILE_NAME;

                try
                {
                    var reports = targetSiteCollection.RootWeb.Lists[GlobalConstants.ReportsLibraryName];
                    var reportFolder = reports.RootFolder.SubFolders.Add(reportName);

                    var spFile = SPDocumentLibraryHelper.UploadFileToDocumentLibrary(reportFolder, scanner.ReportTempFilename, reportFileName);

                    reportUrl = SPUrlUtility.CombineUrl(targetSiteCollection.Url, spFile.Url);

                    SPDocumentLibraryHelper.UploadFileToDocumentLibrary(reportFolder, logFileName, "log.txt");
                }
                catch (Exception ex)
                {
                    Logger.LogError(Id, "Unable to upload report in the documents library", ex);
                    var ftpReportName = string.Format("/SPChainGang/{0}/{1}", reportName, reportFileName);

                    reportUrl = FTPHelper.UploadToFtp(ftpReportName, scanner.ReportTempFilename, settings.FTPHost, settings.FTPUserName, settings.FTPPassword, false);

                    // File uploaded - remove local temp file
                    File.Delete(scanner.ReportTempFilename);

                    FTPHelper.UploadToFtp(
                        string.Format("/SPChainGang/{0}/{1}", reportName, "log.txt"),
                        logFileName,
                        settings.FTPHost, settings.FTPUserName, settings.FTPPassword);
                    File.Delete(logFileName);
                }

                if (!reportUrl.IsNullOrEmpty())
				{
					// The URL field takes "url, description" text, here the report URL followed by
					// the temp file's name.
					itemAdded["URL"] = string.Format("{0}, {1}", reportUrl, Path.GetFileName(scanner.ReportTempFilename));
					itemAdded.Update();
				}
            }
            catch (Exception e)
            {
                Logger.LogError(Id, "Unable to upload report on FTP", e);
            }

			return reportUrl;
        }

		#region Overrides of SPJobDefinition

		/// <summary>
		/// Returning true lets this persisted job object be updated under its run-time account,
		/// beyond the default access check, which covers saving progress and property bag values.
		/// </summary>
		protected override bool HasAdditionalUpdateAccess()
		{
			return true;
		}

		#endregion
	}
}
