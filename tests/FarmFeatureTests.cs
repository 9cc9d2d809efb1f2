using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;
using Zenvera.Host;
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

        public FarmFeatureTests()
        {
            TestFarm.Load();
        }

        [Fact]
        public void InstallAndActivateCreateTheServiceAndItsJobsAndDeactivateRemovesThem()
        {
            HostActions.InstallFeature(Feature);
            string areas = (string)SPFarm.Local.Properties[DiagnosticsAreaCollection.ConfigKey];
            Assert.Contains("Name=\"Zenvera for SharePoint\"", areas);

            HostActions.ActivateFeature(Feature, null);
            ZenveraService service = SPFarm.Local.Services.GetValue<ZenveraService>();
            Assert.NotNull(service);
            Assert.NotNull(SPFarm.Local.ServiceProxies.GetValue<ZenveraServiceProxy>());
            Assert.NotNull(SPServer.Local.ServiceInstances.GetValue<ZenveraServiceInstance>());
            Assert.Equal(new[] { serviceConsts.documentEventsTimerJobName, serviceConsts.notificationServiceTimerJobName, serviceConsts.usersGroupsAndAudiencesTimerJob },
                service.JobDefinitions.Select(j => j.Name).OrderBy(n => n == serviceConsts.documentEventsTimerJobName ? 0 : n == serviceConsts.notificationServiceTimerJobName ? 1 : 2));

            HostActions.DeactivateFeature(Feature, null);
            Assert.Null(SPFarm.Local.Services.GetValue<ZenveraService>());
            Assert.Null(SPFarm.Local.ServiceProxies.GetValue<ZenveraServiceProxy>());
            Assert.Null(SPServer.Local.ServiceInstances.GetValue<ZenveraServiceInstance>());
            Assert.Empty(SPFarm.Local.All<SPJobDefinition>());
        }
    }
}
