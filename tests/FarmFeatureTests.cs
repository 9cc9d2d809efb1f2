/*
 * Runs the farm feature through the host's install, activate, deactivate and uninstall actions
 * against the test farm. It checks the service, its proxy, the server's instance, the three timer
 * jobs, and the diagnostics areas stored in the farm's properties. Install and uninstall must
 * merge with diagnostics areas already saved, not replace them. The last test calls the
 * diagnostics initialiser directly, with the test class as the type to look up.
 */
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;
using Zenvera.Host;
using Zenvera.SharePoint.Common.Configuration;
using Zenvera.SharePoint.Common.Logging;

namespace Zenvera.Service.Tests
{
    /// <summary>
    /// The farm install: the feature ZenveraServiceAdministration through its receiver, as the
    /// host's install and activate actions run it.
    /// </summary>
    public class FarmFeatureTests
    {
        private const string Feature = "ZenveraServiceAdministration";

        /// <summary>
        /// xUnit builds a new instance for every test, so the test farm is loaded before each one.
        /// </summary>
        public FarmFeatureTests()
        {
            TestFarm.Load();
        }

        [Fact]
        public void InstallAndActivateCreateTheServiceAndItsJobsAndDeactivateRemovesThem()
        {
            HostActions.InstallFeature(Feature);
            // Install on its own writes the diagnostics areas into the farm's property bag, under
            // the collection's key.
            string areas = (string)SPFarm.Local.Properties[DiagnosticsAreaCollection.ConfigKey];
            Assert.Contains("Name=\"Zenvera for SharePoint\"", areas);

            HostActions.ActivateFeature(Feature, null);
            ZenveraService service = SPFarm.Local.Services.GetValue<ZenveraService>();
            Assert.NotNull(service);
            Assert.NotNull(SPFarm.Local.ServiceProxies.GetValue<ZenveraServiceProxy>());
            Assert.NotNull(SPServer.Local.ServiceInstances.GetValue<ZenveraServiceInstance>());
            // The lambda ranks the job names into a fixed order, so the comparison does not depend
            // on the order the service returns them.
            Assert.Equal(new[] { serviceConsts.documentEventsTimerJobName, serviceConsts.notificationServiceTimerJobName, serviceConsts.usersGroupsAndAudiencesTimerJob },
                service.JobDefinitions.Select(j => j.Name).OrderBy(n => n == serviceConsts.documentEventsTimerJobName ? 0 : n == serviceConsts.notificationServiceTimerJobName ? 1 : 2));

            HostActions.DeactivateFeature(Feature, null);
            Assert.Null(SPFarm.Local.Services.GetValue<ZenveraService>());
            Assert.Null(SPFarm.Local.ServiceProxies.GetValue<ZenveraServiceProxy>());
            Assert.Null(SPServer.Local.ServiceInstances.GetValue<ZenveraServiceInstance>());
            // Checks for any job definition in the farm, not only the service's.
            Assert.Empty(SPFarm.Local.All<SPJobDefinition>());
        }

        [Fact]
        public void ActivatingAgainLeavesOneInstanceAndOneJobOfEachName()
        {
            HostActions.InstallFeature(Feature);
            HostActions.ActivateFeature(Feature, null);
            // Adding the feature again with force set runs activation a second time. The asserts
            // below show that this adds no second instance and no extra jobs.
            SPWebService.ContentService.Features.Add(SPFarm.Local.FeatureDefinitions[Feature].Id, true);

            Assert.Single(SPServer.Local.ServiceInstances.OfType<ZenveraServiceInstance>());
            Assert.Equal(3, SPFarm.Local.Services.GetValue<ZenveraService>().JobDefinitions.Count);
        }

        [Fact]
        public void TheCentralAdministrationFeatureDeactivatesAndUninstalls()
        {
            // The port comes from ZENVERA_CA_PORT; if the variable is unset, the URL has no port.
            string ca = "http://localhost:" + System.Environment.GetEnvironmentVariable("ZENVERA_CA_PORT") + "/";
            foreach (string feature in new[] { Feature, "ZenveraCentralAdministration", "ZenveraWebParts", "Zenvera" })
            {
                HostActions.InstallFeature(feature);
            }
            HostActions.ActivateFeature(Feature, null);
            HostActions.ActivateFeature("ZenveraCentralAdministration", ca);
            // The same root web is checked before and after deactivation, to see the gallery file
            // appear and then disappear.
            SPWeb root = new SPSite(ca).RootWeb;
            Assert.True(root.GetFile("_catalogs/wp/lfslicensing.webpart").Exists);

            HostActions.DeactivateFeature("ZenveraCentralAdministration", ca);
            Assert.False(root.GetFile("_catalogs/wp/lfslicensing.webpart").Exists);
            HostActions.UninstallFeature("ZenveraCentralAdministration");
        }

        [Fact]
        public void InstallKeepsSavedCategoriesAndUninstallRemovesOnlyItsOwn()
        {
            // Saves the service's area holding a category of its own, plus an unrelated product's
            // area. This lets install and uninstall be checked against data they did not write.
            FarmConfigManager config = new FarmConfigManager();
            DiagnosticsAreaCollection saved = new DiagnosticsAreaCollection(config);
            DiagnosticsArea area = new DiagnosticsArea(serviceConsts.lfsName);
            area.DiagnosticsCategories.Add(new DiagnosticsCategory("Customisations", EventSeverity.Warning, TraceSeverity.High));
            saved.Add(area);
            DiagnosticsArea other = new DiagnosticsArea("Another product");
            other.DiagnosticsCategories.Add(new DiagnosticsCategory("General", EventSeverity.Error, TraceSeverity.Medium));
            saved.Add(other);
            saved.SaveConfiguration();

            HostActions.InstallFeature(Feature);
            DiagnosticsArea installed = new DiagnosticsAreaCollection(config)[serviceConsts.lfsName];
            Assert.NotNull(installed.DiagnosticsCategories["Customisations"]);
            Assert.NotNull(installed.DiagnosticsCategories["Installation"]);
            Assert.NotNull(installed.DiagnosticsCategories["Users Groups And Audiences TimerJob"]);

            HostActions.UninstallFeature(Feature);
            DiagnosticsAreaCollection left = new DiagnosticsAreaCollection(config);
            // After uninstall, only the category that was there beforehand remains in the area,
            // and the other product's area is still present.
            Assert.Equal(new[] { "Customisations" }, left[serviceConsts.lfsName].DiagnosticsCategories.Select(c => c.Name));
            Assert.NotNull(left["Another product"]);

            // With the area removed entirely, an install followed by an uninstall leaves no area
            // of that name at all.
            left.Remove(left[serviceConsts.lfsName]);
            left.SaveConfiguration();
            HostActions.InstallFeature(Feature);
            HostActions.UninstallFeature(Feature);
            Assert.Null(new DiagnosticsAreaCollection(config)[serviceConsts.lfsName]);
        }

        [Fact]
        public void DiagnosticsRefuseATypeWithoutATraceCategory()
        {
            object _lock = new object();
            Administration.TraceDetails traceDetails = null;
            Administration.RAULogger rauLogger = null;
            // The initialiser takes the lock, trace details and logger by ref. Passing this test
            // class, which has no trace category mapping, makes it throw an SPException naming the
            // type.
            SPException e = Assert.Throws<SPException>(() => Helpers.ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger));
            Assert.Contains(this.GetType().FullName + " has no TypeNameToTraceCategory key", e.Message);
        }
    }
}
