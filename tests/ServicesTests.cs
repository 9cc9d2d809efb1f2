/*
 * Tests the service endpoint, the REST service and the licence upload page through the farm host
 * running in process, then checks the licence rules directly on the test farm. ServicesTests sends
 * operations through HostedFarm.Client, whose printed output reads "Operation returned …" or
 * "Operation failed: …", and the assertions match on that text. Before each test, LicenceTests
 * reloads the test farm and activates the administration feature only where the test needs it, so
 * the first test sees the farm with no service.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;
using Zenvera.Host;
using Zenvera.Service.Client;
using Zenvera.SharePoint.Common.PID;

namespace Zenvera.Service.Tests
{
    /// <summary>
    /// The service application's endpoint and its client, the REST service and the licence,
    /// through the host run in process.
    /// </summary>
    public class ServicesTests
    {
        /// <summary>
        /// Runs one named client operation with string arguments and returns what the client
        /// printed.
        /// </summary>
        private static string Client(string operation, params string[] args)
        {
            return HostedFarm.Client(operation, args);
        }

        [Fact]
        public void TheEndpointAnswersItsOperationsThroughTheClient()
        {
            string library = HostedFarm.Intranet + "/policies/PolicyDocuments";
            string shadowList = HostedFarm.Intranet + "/Shared Documents";
            // The reply starts with the weekday name from the host's clock, so this assumes client
            // and host share a clock and a day.
            Assert.StartsWith("HelloWorld returned " + DateTime.Now.ToString("dddd"), Client("HelloWorld"));
            Assert.Contains("Initial Catalog=ZenveraServices_", Client("GetServiceApplicationDatabaseConnectionString"));

            // Takes the 36-character id from the output; GetLocation must then end with the farm,
            // web and list titles joined by " / ".
            string id = Regex.Match(Client("GetLocationId", library), "returned ([0-9A-F-]{36})").Groups[1].Value;
            Assert.EndsWith("Contoso Intranet / Policies / Policy Documents\n", Client("GetLocation", id));

            // Registers the library against the shadow list; the listing for that list then shows
            // two lower-case ids separated by a semicolon, inside brackets.
            Client("RegisterrauEnabledLibrary", library, shadowList);
            Assert.Matches(@"GetrauEnabledLibraries returned \[[0-9a-f-]{36};[0-9a-f-]{36}\]", Client("GetrauEnabledLibraries", shadowList));
            // A user with no pending notifications gets False.
            Assert.Equal("UserHasNotifications returned False\n", Client("UserHasNotifications", "S-1-5-21-3623811015-3361044348-30300820-1103"));
        }

        [Fact]
        public void ARefusedSurveyAssignmentReachesTheCallerAsItsServiceFault()
        {
            // The server refuses this assignment in SQL, and the client's failure text begins with
            // the SqlException type name, so the fault reaches the caller carrying the server's
            // exception.
            string result = Client("AssignSurveyToDocument", Guid.NewGuid().ToString(), "7", HostedFarm.Intranet + "/policies/PolicyDocuments", "1.0", "512", "0");
            Assert.StartsWith("AssignSurveyToDocument failed: System.Data.SqlClient.SqlException: ", result);
        }

        [Fact]
        public void TheRestServiceAnswersWithJsonInTheContextOfTheWeb()
        {
            // The service application must exist before the REST service can answer.
            HostedFarm.ServiceApplication();
            // The service sits under the web's _vti_bin, so its calls run in the context of that
            // web.
            string service = HostedFarm.Intranet + "/policies/_vti_bin/rau/rauClientAccess.svc/";
            Assert.Contains("\"fileVersion\":\"1.0.0.0\"", HostedFarm.Get(service + "JSConstants"));
            // The second argument runs the request as the given account; the reply is a
            // one-property JSON object.
            Assert.Equal("{\"UserHasNotifications\":\"False\"}", HostedFarm.Get(service + "UserHasNotifications?data=x", "CONTOSO\\carol"));
            // The owner list comes back as a JSON array.
            Assert.Matches(@"^\[.*\]$", HostedFarm.Get(service + "GetAllOwners"));
        }

        [Fact]
        public void AnUploadedLicenceComesBackWithItsReason()
        {
            HostedFarm.ServiceApplication();
            HostedFarm.CentralAdministrationFeatures();
            // The page is fetched once so its view state and event validation can be replayed in
            // every upload post.
            string page = HostedFarm.Get(HostedFarm.CentralAdministration + "/lfsuploadlic.aspx");
            Func<string, string> upload = licence =>
            {
                string boundary = "----zenvera";
                StringBuilder body = new StringBuilder();
                // ASP.NET rejects a postback without the page's __VIEWSTATE and __EVENTVALIDATION
                // values, so both are copied from the rendered hidden inputs.
                foreach (string field in new[] { "__VIEWSTATE", "__EVENTVALIDATION" })
                {
                    body.AppendFormat("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n", boundary, field,
                        Regex.Match(page, "id=\"" + field + "\" value=\"([^\"]*)\"").Groups[1].Value);
                }
                // The licence text is sent as an XML file in the fileUpload field.
                body.AppendFormat("--{0}\r\nContent-Disposition: form-data; name=\"fileUpload\"; filename=\"licence.xml\"\r\nContent-Type: text/xml\r\n\r\n{1}\r\n", boundary, licence);
                // Posting the button's name makes the page handle the upload click; the boundary
                // ending in "--" closes the body.
                body.AppendFormat("--{0}\r\nContent-Disposition: form-data; name=\"btnUpload\"\r\n\r\nUpload\r\n--{0}--\r\n", boundary);
                int status;
                string response = HostedFarm.Post(HostedFarm.CentralAdministration + "/lfsuploadlic.aspx", "multipart/form-data; boundary=" + boundary, Encoding.UTF8.GetBytes(body.ToString()), out status);
                // The page reports its result through a commitPopup script call; this returns the
                // call's argument, or an empty string if there is none.
                return Regex.Match(response, @"commitPopup\('([^']*)'\)").Groups[1].Value;
            };
            // Both recognised root elements get as far as the licence check, and each fails there
            // with NoPIDDataPresent.
            Assert.Equal("Licence installation error, reason code: NoPIDDataPresent",
                upload("<ZenveraAdditionalUsers PIDGuid=\"3f2b8c1e-5a6d-4e7f-9a0b-1c2d3e4f5a6b\" PID=\"AAAAAAAAAAA=\" Users=\"25\" />"));
            Assert.Equal("Licence installation error, reason code: NoPIDDataPresent",
                upload("<ZenveraOptions PIDGuid=\"3f2b8c1e-5a6d-4e7f-9a0b-1c2d3e4f5a6b\" PID=\"AAAAAAAAAAA=\" Users=\"1\" />"));
            // An unknown root element is rejected with its own message before any licence check.
            Assert.Equal("Licence file root element Licence is not recognised, licence not installed",
                upload("<Licence PIDGuid=\"3f2b8c1e-5a6d-4e7f-9a0b-1c2d3e4f5a6b\" PID=\"AAAAAAAAAAA=\" Users=\"25\" />"));
        }
    }

    /// <summary>
    /// The licence rules, on the farm of the tests.
    /// </summary>
    public class LicenceTests
    {
        /// <summary>
        /// Feature that creates the service, activated only by the tests that need it.
        /// </summary>
        private const string Feature = "ZenveraServiceAdministration";

        public LicenceTests()
        {
            TestFarm.Load();
        }

        [Fact]
        public void WithoutTheServiceNoLicenceIsValidAndNoReasonIsGiven()
        {
            // Without the service, the licence is invalid but the reason is None, which sets this
            // case apart from a licence with a missing part.
            PIDServiceDataResult result = Services.GetPIDServiceDataInternal(false);
            Assert.False(result.LicenceIsValid);
            Assert.Equal(LicenceErrorCodes.None, result.LicenceErrorCode);
        }

        [Fact]
        public void EachMissingPartOfTheStoredLicenceHasItsReason()
        {
            HostActions.InstallFeature(Feature);
            HostActions.ActivateFeature(Feature, null);
            ZenveraService service = SPFarm.Local.Services.GetValue<ZenveraService>();
            // With the service active and nothing stored, the reason is NoPIDDataPresent.
            Assert.Equal(LicenceErrorCodes.NoPIDDataPresent, Services.GetPIDServiceDataInternal(false).LicenceErrorCode);

            // Each Update persists the data before the next check reads it: PID alone gives
            // PIDGuidMissing, and a PIDGuid with an empty PID gives PIDMissing.
            PIDData stored = new PIDData(service);
            stored.PID = "AAAAAAAAAAA=";
            stored.Update();
            Assert.Equal(LicenceErrorCodes.PIDGuidMissing, Services.GetPIDServiceDataInternal(false).LicenceErrorCode);
            stored.PID = string.Empty;
            stored.PIDGuid = "3f2b8c1e-5a6d-4e7f-9a0b-1c2d3e4f5a6b";
            stored.Update();
            Assert.Equal(LicenceErrorCodes.PIDMissing, Services.GetPIDServiceDataInternal(false).LicenceErrorCode);
        }

        [Fact]
        public void TheDeveloperSdkNeedsItsOptionLicence()
        {
            HostActions.InstallFeature(Feature);
            HostActions.ActivateFeature(Feature, null);
            SPWeb web = new SPSite(HostedFarm.Intranet + "/").RootWeb;
            // Without the option licence, adding a shadow list fails with this message, and
            // registering a library to one is refused as well.
            Assert.Equal("The Zenvera Developer SDK Option is not licenced for use in this SharePoint farm",
                Assert.Throws<NotSupportedException>(() => Services.LFSAddShadowList(web)).Message);
            Assert.Throws<NotSupportedException>(() => Services.LFSRegisterLibraryToShadowList(web.Lists["Documents"], web.Lists["Documents"]));
        }

        [Fact]
        public void TheZenveraFeatureIsRefusedWithoutALicenceOrADeployedSolution()
        {
            HostActions.InstallFeature(Feature);
            HostActions.ActivateFeature(Feature, null);
            HostActions.InstallFeature("Zenvera");
            string intranet = HostedFarm.Intranet + "/";
            // Activating the feature on the intranet without a licence is refused with the licence
            // message.
            SPException unlicensed = Assert.Throws<SPException>(() => HostActions.ActivateFeature("Zenvera", intranet));
            Assert.Equal(serviceConsts.ZENVERANOTLICENCED, unlicensed.Message);

            // Once the solution is no longer deployed to the web application, the refusal switches
            // to the missing-solution message, so that check runs before the licence check.
            SPFarm.Local.Solutions["zenvera.service.wsp"].DeployedWebApplications.Remove(SPSite.FindByUrl(intranet).WebApplication);
            Assert.Equal(serviceConsts.WEBAPPLICATIONWSPMISSING, Assert.Throws<SPException>(() => HostActions.ActivateFeature("Zenvera", intranet)).Message);

            // On Central Administration the same feature activates with no licence and shows up on
            // the root web.
            HostActions.ActivateFeature("Zenvera", HostedFarm.CentralAdministration + "/");
            Assert.NotNull(new SPSite(HostedFarm.CentralAdministration + "/").RootWeb.Features[SPFarm.Local.FeatureDefinitions["Zenvera"].Id]);
        }
    }
}
