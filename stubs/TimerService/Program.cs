// Stand-in for the SharePoint Timer Service (and for SharePoint's feature deactivation): runs the
// job definitions of the farm store named by SP_FARM_STORE.
//   run NAME...                          runs the named jobs (title, name or id) now, each on its own thread
//   run-due                              runs the one-time jobs whose time has passed and that have not run
//   deactivate-feature SITE-URL FEATURE  calls the feature's receiver and marks the feature inactive
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.StandIn;

namespace TimerService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length >= 2 && args[0] == "run")
                return Run(AllJobs().Where(j => args.Skip(1).Any(n => n == j.Title || n == j.Name || n == j.Id.ToString())).ToList());
            if (args.Length == 1 && args[0] == "run-due")
                return Run(AllJobs().Where(j => j.Schedule is SPOneTimeSchedule && ((SPOneTimeSchedule)j.Schedule).Time <= DateTime.Now && j.LastRunTime == DateTime.MinValue).ToList());
            if (args.Length == 3 && args[0] == "deactivate-feature")
                return DeactivateFeature(args[1], new Guid(args[2]));
            Console.Error.WriteLine("usage: TimerService.exe run NAME... | run-due | deactivate-feature SITE-URL FEATURE-ID");
            return 2;
        }

        private static IEnumerable<SPJobDefinition> AllJobs()
        {
            FarmStore.Open();
            return FarmStore.Root.Elements("webApplication").SelectMany(w => new SPWebApplication(w).JobDefinitions).ToList();
        }

        /// <summary>Each job on its own thread, started one after another, with a running-job entry while it runs.</summary>
        private static int Run(List<SPJobDefinition> jobs)
        {
            if (jobs.Count == 0) Console.Error.WriteLine("No job to run");
            var failed = 0;
            var threads = jobs.Select(job => new Thread(() =>
            {
                var entry = new XElement("runningJob", new XAttribute("id", job.Id), new XAttribute("percent", 0));
                FarmStore.Write(() => job.WebApplication.E.Add(entry));
                try
                {
                    Console.WriteLine("Running {0} ({1})", job.Title, job.Id);
                    job.Execute(Guid.NewGuid());
                }
                catch (Exception e)
                {
                    Interlocked.Increment(ref failed);
                    Console.Error.WriteLine("Job {0} failed: {1}", job.Title, e);
                }
                finally
                {
                    FarmStore.Write(() =>
                    {
                        entry.Remove();
                        job.E.SetAttributeValue("lastRunTime", FarmStore.Time(DateTime.Now));
                    });
                    Console.WriteLine("Finished {0}", job.Title);
                }
            })).ToList();
            // The next job starts once this one has reported progress (or ended, or after a second),
            // so that it starts while the other one runs.
            for (int i = 0; i < threads.Count; i++)
            {
                threads[i].Start();
                for (int waited = 0; waited < 1000 && threads[i].IsAlive && Progress(jobs[i]) == 0; waited += 50) Thread.Sleep(50);
            }
            threads.ForEach(t => t.Join());
            return failed == 0 ? 0 : 1;
        }

        private static int Progress(SPJobDefinition job)
        {
            return job.WebApplication.RunningJobs.Cast<SPRunningJob>().Where(r => r.JobDefinition.Id == job.Id).Select(r => r.PercentageDone).FirstOrDefault();
        }

        private static int DeactivateFeature(string siteUrl, Guid featureId)
        {
            var site = new SPSite(siteUrl);
            var feature = site.Features[featureId];
            if (feature == null)
            {
                Console.Error.WriteLine("Feature {0} is not active at {1}", featureId, site.Url);
                return 1;
            }
            var receiver = (SPFeatureReceiver)Activator.CreateInstance(Type.GetType(feature.E.Attr("receiver"), true));
            receiver.FeatureDeactivating(new SPFeatureReceiverProperties(feature));
            FarmStore.Write(() => feature.E.SetAttributeValue("active", "false"));
            Console.WriteLine("Deactivated feature {0} at {1}", featureId, site.Url);
            return 0;
        }
    }
}
