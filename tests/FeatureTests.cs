/*
 * Runs a feature deactivation through the timer host against a fresh farm file, then checks the
 * saved farm XML.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace TelroVo.SPChainGang.Tests
{
    public class FeatureTests
    {
        [Fact]
        public void DeactivatingTheFeatureRemovesOnlyTheScanJobs()
        {
            var farm = Support.NewFarm();
            Support.Timer(farm, "deactivate-feature", "http://localhost:8080/sites/chaingang", "c4a1f00d-7d4e-4f0a-9a61-3c1d2e4f5a6b");

            var after = XDocument.Load(farm);
            // Only the unrelated job survives.
            Assert.Equal(new[] { "Usage Analysis" }, after.Descendants("job").Select(j => (string)j.Attribute("title")));
            // The feature stays in the store marked inactive, which the feature indexer then
            // treats as not activated.
            Assert.Equal("false", (string)after.Descendants("feature").Single(f => (string)f.Attribute("id") == "c4a1f00d-7d4e-4f0a-9a61-3c1d2e4f5a6b").Attribute("active"));
        }
    }
}
