using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using TelroVo.SPChainGang.Core.TimerJobs;

namespace TelroVo.SPChainGang.Core.FeatureReceivers
{
    /// <summary>
    /// Base feature receiver for all chaingang features
    /// </summary>
    public class ChainGangFeatureReceiver : SPFeatureReceiver
    {

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
           //Empty method
        }

        /// <summary>
        /// Remove registered changang timerjobs
        /// </summary>
        /// <param name="properties">The feature receiver properties.</param>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // The SPSite that is the feature's parent belongs to SharePoint and is not disposed here.
            var site = properties.Feature.Parent as SPSite;
            // The parent is not an SPSite when the feature has a different scope, so nothing
            // is deleted.
            if (site == null) return;

            // Deletes every ChainGangJob in the whole web application, including jobs
            // created for other site collections. The jobs are listed first, so that no job is
            // deleted while the collection is being enumerated.
            var jobs = site.WebApplication.JobDefinitions.Where(job => job is ChainGangJob).ToList();
            foreach (var jobDefinition in jobs)
            {
                jobDefinition.Delete();
            }
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties) { }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties) { }
    }
}
