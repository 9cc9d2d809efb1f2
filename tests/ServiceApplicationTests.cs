/*
 * Tests that Zenvera service applications are created, unprovisioned, deleted and provisioned
 * again on a live SQL Server, and that locations are stored through the WCF service class. Before
 * each test, the constructor reloads the test farm and then installs and activates the
 * administration feature. The helpers find an application by name under the farm's ZenveraService,
 * run one-value SQL queries, and check master's sys.databases for a database by name. The server
 * name comes from the ZENVERA_SQL_SERVER environment variable.
 */
using System;
using System.Data.SqlClient;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;
using Zenvera.Host;
using Zenvera.Service.Administration;
using Zenvera.Service.Helpers;

namespace Zenvera.Service.Tests
{
    /// <summary>
    /// Service applications and their databases on the SQL Server stand-in.
    /// </summary>
    public class ServiceApplicationTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one; the farm must
        /// be loaded first because feature install and activation act on SPFarm.Local.
        /// </summary>
        public ServiceApplicationTests()
        {
            TestFarm.Load();
            HostActions.InstallFeature("ZenveraServiceAdministration");
            HostActions.ActivateFeature("ZenveraServiceAdministration", null);
        }

        /// <summary>
        /// Looks under the farm's ZenveraService; the delete test expects null once the application
        /// is gone.
        /// </summary>
        private static ZenveraServiceApplication Application(string name)
        {
            return SPFarm.Local.Services.GetValue<ZenveraService>().Applications.GetValue<ZenveraServiceApplication>(name);
        }

        private static object Scalar(string connectionString, string sql, params object[] values)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        private static bool DatabaseExists(string name)
        {
            // Builds a connection string for the named database, then switches the catalog to
            // master, so the check still connects after that database has been dropped.
            string master = new SqlConnectionStringBuilder(SPDatabase.ConnectionString(Environment.GetEnvironmentVariable("ZENVERA_SQL_SERVER"), name, null, null)) { InitialCatalog = "master" }.ConnectionString;
            // COUNT(*) is compared with 1, so this is true exactly when sys.databases lists that
            // name.
            return Convert.ToInt32(Scalar(master, "SELECT COUNT(*) FROM sys.databases WHERE name = @p0", name)) == 1;
        }

        [Fact]
        public void ServiceAdministrationCreatesTheApplicationOnADatabaseOfItsNameAndItsProxy()
        {
            // One administration call creates both the application and its proxy; the whole
            // message, trailing newline included, is compared.
            string result = HostActions.CreateApplicationThroughServiceAdministration("Quality");
            Assert.Equal("Created Zenvera Service Application Quality (The read and understood service application of Lēgeris for SharePoint.) and Zenvera Service Application Proxy Quality.\n", result);
            ZenveraServiceApplication application = Application("Quality");
            // The database is named after the application.
            Assert.Equal("Quality", application.Database.Name);
            Assert.True(application.Database.Exists);
            Assert.Equal(SPObjectStatus.Online, application.Status);
            Assert.NotNull(ZenveraServiceClient.GetProxy());

            IServiceAdministration administration = SPFarm.Local.Services.GetValue<ZenveraService>();
            // Asking again for an existing name returns the same instance instead of a second one,
            // while a type the service does not handle is refused.
            Assert.Same(application, administration.CreateApplication("Quality", typeof(ZenveraServiceApplication), null));
            Assert.Throws<NotSupportedException>(() => administration.CreateApplication("Other", typeof(string), null));
            // Lower-case "quality" with a different database name still fails as a duplicate, so
            // the name check ignores case and looks at application names, not database names.
            SPException duplicate = Assert.Throws<SPException>(() => ZenveraServiceApplication.Create("quality", SPFarm.Local.Services.GetValue<ZenveraService>(),
                SPDatabaseParameters.CreateParameters("QualityCopy", SPDatabaseParameterOptions.None), application.ApplicationPool));
            Assert.Contains("already exists", duplicate.Message);
        }

        [Fact]
        public void UnprovisionKeepsOrDropsTheDatabaseAndDeleteRemovesTheApplication()
        {
            HostActions.CreateApplicationThroughServiceAdministration("Keep");
            HostActions.CreateApplicationThroughServiceAdministration("Drop");
            // Both names are recorded in the service's instance-name list so the test can check
            // that unprovisioning clears them.
            ServiceApplicationInstanceNames names = new ServiceApplicationInstanceNames(SPFarm.Local.Services.GetValue<ZenveraService>());
            names.InstanceNames.AddRange(new[] { "Keep", "Drop" });
            names.Update();

            // The second argument picks the database's fate: false keeps it on the server, true
            // drops it.
            HostActions.UnprovisionApplication("Keep", false);
            HostActions.UnprovisionApplication("Drop", true);
            Assert.True(DatabaseExists("Keep"));
            Assert.False(DatabaseExists("Drop"));
            // After the drop, the farm still refuses a new database object named "Drop" as a
            // duplicate even though the SQL database is gone.
            Assert.Throws<SPDuplicateObjectException>(() => DatabaseHelpers.ProvisionDatabase(SPDatabaseParameters.CreateParameters("Drop", SPDatabaseParameterOptions.None), null, out ZenveraDatabase stale));
            // Both unprovisions together leave the list of instance names empty.
            Assert.Empty(SPFarm.Local.Services.GetValue<ZenveraService>().GetChild<ServiceApplicationInstanceNames>(ServiceApplicationInstanceNames.Name).InstanceNames);

            // The database object is captured before deletion so its Id can still be looked up
            // afterwards.
            ZenveraDatabase database = Application("Keep").Database;
            HostActions.DeleteApplication("Keep");
            Assert.Null(Application("Keep"));
            // Deleting removes the farm's database object, but the SQL database kept by the
            // earlier unprovision remains.
            Assert.Null(SPFarm.Local.GetObject(database.Id));
            Assert.True(DatabaseExists("Keep"));
        }

        [Fact]
        public void ProvisionDatabaseReusesADatabaseThatExists()
        {
            HostActions.CreateApplicationThroughServiceAdministration("Reused");
            ZenveraDatabase first = Application("Reused").Database;
            // Writes a row marked "kept" into a table that provisioning created, so the test can
            // tell whether a later provision rebuilt the database.
            Scalar(first.DatabaseConnectionString, "INSERT INTO dbo.DefaultEmailTemplates (LanguageCode, MailType, Subject, Body, IsRichText) VALUES ('1031', 'INIT', @p0, '', 0)", "kept");

            ZenveraDatabase again;
            // Provisioning an existing name hands back the existing object (same Id) and keeps its
            // rows.
            DatabaseHelpers.ProvisionDatabase(SPDatabaseParameters.CreateParameters("Reused", SPDatabaseParameterOptions.None), null, out again);
            Assert.Equal(first.Id, again.Id);
            Assert.Equal("kept", Scalar(again.DatabaseConnectionString, "SELECT Subject FROM dbo.DefaultEmailTemplates WHERE LanguageCode = '1031'"));
        }

        [Fact]
        public void LocationsKeepTheirIdAndAreReadBackWithTheirTitles()
        {
            HostActions.CreateApplicationThroughServiceAdministration("Locations");
            ZenveraServiceApplication application = Application("Locations");
            // The service class is built directly over the application, with no channel in
            // between.
            ZenveraForSharePointWCFService service = new ZenveraForSharePointWCFService(application);
            // A location pairs an id with a title at each level: farm, site, web and list.
            Location library = new Location(Guid.NewGuid(), "Farm", Guid.NewGuid(), "Intranet", Guid.NewGuid(), "Policies", Guid.NewGuid(), "Policy Documents");
            // Differs from the first location only in its list id and title.
            Location other = new Location(library.FarmId, "Farm", library.SiteId, "Intranet", library.WebId, "Policies", Guid.NewGuid(), "Forms");

            // The same location always maps to the same id, and a different list maps to a
            // different one.
            string id = service.GetLocationId(library);
            Assert.Equal(id, service.GetLocationId(library));
            Assert.NotEqual(id, service.GetLocationId(other));

            // The returned id string parses as a Guid, and every id and title reads back
            // unchanged.
            Location read = service.GetLocation(new Guid(id));
            Assert.Equal(new object[] { library.FarmId, "Farm", library.SiteId, "Intranet", library.WebId, "Policies", library.ListId, "Policy Documents" },
                new object[] { read.FarmId, read.FarmTitle, read.SiteId, read.SiteTitle, read.WebId, read.WebTitle, read.ListId, read.ListTitle });
            // An unknown id gives null, as does a service property that was never set.
            Assert.Null(service.GetLocation(Guid.NewGuid()));
            Assert.Null(service.GetServiceApplicationPropertyValue("SVC_emailLogTo"));
        }
    }
}
