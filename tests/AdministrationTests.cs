/*
 * Checks the service application's Central Administration pages through the in-process host. Each
 * test first makes sure an application named Services exists, using ApplicationId. It then fetches
 * or posts pages with HostedFarm and FormPage and checks the returned markup or the host's farm
 * report. Any test that creates an application or changes a saved setting undoes it in a finally
 * block, because the farm is shared with the other tests. One test also scans the source tree for
 * stored procedure names and checks that the application's database holds each one.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Zenvera.Service.Tests
{
    /// <summary>
    /// Central Administration's pages and web parts, through the host run in process.
    /// </summary>
    public class AdministrationTests
    {
        /// <summary>
        /// Sets up the service application and the Central Administration features, then reads the
        /// application's id from the farm report. The regex finds the Services line and captures
        /// the 36-character id that follows Online. BrowserTests also uses it to build page URLs.
        /// If no line matches, the result is an empty string rather than an exception.
        /// </summary>
        internal static string ApplicationId()
        {
            HostedFarm.ServiceApplication();
            HostedFarm.CentralAdministrationFeatures();
            return Regex.Match(HostedFarm.Action("action=farm"), @"application Services \[Zenvera.Service.ZenveraServiceApplication\] Online ([0-9a-f-]{36})").Groups[1].Value;
        }

        [Fact]
        public void TheCreatePageRefusesAnEmptyOrTakenNameAndCreatesTheApplicationWithItsDatabaseProxyAndInstanceName()
        {
            // Called only for its setup side effects; the id is not needed here.
            ApplicationId();
            string page = HostedFarm.CentralAdministration + "/_admin/Zenvera.Service/CreateApplication.aspx";
            int status;
            // The first submit posts the form untouched, so the name field is empty. Shows counts
            // the message only when its span is not hidden, so a validator that renders but stays
            // invisible does not satisfy the assertion.
            Assert.True(FormPage.Shows(FormPage.Open(page).Submit("OkButton", out status), "You must specify a name for the service application."));
            // Services is the name ApplicationId has just ensured, so this name is always taken.
            Assert.True(FormPage.Shows(FormPage.Open(page).Set("textBoxServiceName", "Services").Submit("OkButton", out status), "A service application with this name already exists"));

            string created = FormPage.Open(page).Set("textBoxServiceName", "Archive").Set("DatabaseName", "ZenveraArchive").Submit("OkButton", out status);
            try
            {
                // On success the page answers with script that commits the popup dialog instead of
                // showing the form again.
                Assert.Contains("window.frameElement.commitPopup();", created);
                Assert.DoesNotContain("Exception", created);
                string farm = HostedFarm.Action("action=farm");
                Assert.Contains("application Archive [Zenvera.Service.ZenveraServiceApplication] Online", farm);
                Assert.Contains("application proxy Archive Proxy [Zenvera.Service.ZenveraServiceApplicationProxy] Online (default proxy group)", farm);
                // The word boundaries stop a longer instance name that merely contains Archive
                // from matching.
                Assert.Matches(@"instance names \(the timer jobs' applications\): .*\bArchive\b", farm);
            }
            finally
            {
                // Deleting in finally removes Archive even when an assertion fails, so later farm
                // reports do not list it.
                HostedFarm.Action("action=deleteapp&name=Archive");
            }

            // The database the page's code made for Services holds every procedure the code calls
            // and the views the reports read.
            foreach (string name in Directory.GetFiles(Path.Combine(TestFarm.Root, "src"), "*.cs", SearchOption.AllDirectories)
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"""\[dbo\]\.\[(proc\w+)\]""").Cast<Match>().Select(m => m.Groups[1].Value)).Distinct()
                .Concat(new[] { "ActiveDocumentNotifications", "CompletedNotifications", "CompletedNoficationsDetails", "DocumentNotificationSummary", "GroupsAndAudiences" }))
            {
                // The names are every distinct "[dbo].[procX]" literal in the .cs files under src,
                // plus five view names. OBJECT_ID returns DBNull for a name with no object, and
                // the failure message then names the missing object.
                Assert.True(HostedFarm.Query("SELECT OBJECT_ID(@Name)", "@Name", "dbo." + name).Single()[0] != DBNull.Value, name + " is missing");
            }
        }

        [Fact]
        public void TheManagePageShowsTheServiceItsInstancesAndApplications()
        {
            // Ensures the application and its instance exist before the manage page is read.
            ApplicationId();
            string page = FormPage.Open(HostedFarm.CentralAdministration + "/_admin/Zenvera.Service/ManageService.aspx").Html;
            Assert.Contains("src=\"/_admin/Zenvera.Service/ServiceInstalled.gif\" /> Installed", page);
            // Whitespace before every tag is removed so the table cells match however the page
            // indents them. The expected string is used as a pattern, so its dots match any
            // character.
            Assert.Matches("<td>SP2013</td><td><img src=\"/_admin/Zenvera.Service/HLTHSUCC.PNG\" /></td><td>Started</td>", Regex.Replace(page, @"\s+<", "<"));
            Assert.Contains("<td>Services</td><td>Online</td>", Regex.Replace(page, @"\s+<", "<"));
        }

        [Fact]
        public void TheAdministrationPageLinksTheApplicationsPagesAndItsProperties()
        {
            string id = ApplicationId();
            // The application's id picks which application the administration page shows.
            string page = HostedFarm.Get(HostedFarm.CentralAdministration + "/_admin/Zenvera.Service/lfsAdministration.aspx?AppId=" + id);
            Assert.Contains("Lēgeris Administration: Services", page);
            Assert.Contains("href='/lfsemailtemplates.aspx?AppId=" + id + "'", page);
            // A node whose address has a query of its own gets the AppId after it.
            System.Web.HttpContext.Current = new System.Web.HttpContext(new System.Web.HttpRequest("", "http://localhost/", "AppId=" + id), new System.Web.HttpResponse(null));
            try
            {
                // The site map helper reads AppId from the current request's query string, so a
                // request carrying it is put in HttpContext.Current for this call only. The
                // context is cleared again in finally.
                System.Web.SiteMapNode node = new System.Web.SiteMapNode(new System.Web.XmlSiteMapProvider(), "lfsReaders", "/lfsreaders.aspx?View=1", "Active notifications", null, null,
                    new System.Collections.Specialized.NameValueCollection { { "category", "Reports" } }, null, null);
                // The node's URL already has the query View=1, so AppId is joined with & instead
                // of a second ?.
                Assert.Contains("href='/lfsreaders.aspx?View=1&AppId=" + id + "'", Helpers.SiteMap.GetMarkup(node, "Reports"));
            }
            finally
            {
                System.Web.HttpContext.Current = null;
            }
            // The properties page is addressed by the same id, using an id parameter.
            Assert.Contains("<td>Services</td>", HostedFarm.Get(HostedFarm.CentralAdministration + "/_admin/Zenvera.Service/Properties.aspx?id=" + id));

            // The application's name is encoded as the title's text is.
            HostedFarm.Action("action=createappadmin&name=R%26D");
            try
            {
                // The type is matched loosely with \S+; only the id after Online is captured.
                string rd = Regex.Match(HostedFarm.Action("action=farm"), @"application R&D \[\S+\] Online ([0-9a-f-]{36})").Groups[1].Value;
                Assert.Contains("Lēgeris Administration: R&amp;D", HostedFarm.Get(HostedFarm.CentralAdministration + "/_admin/Zenvera.Service/lfsAdministration.aspx?AppId=" + rd));
            }
            finally
            {
                // Removed in finally so the extra application never outlives the test.
                HostedFarm.Action("action=deleteapp&name=R%26D");
            }
        }

        [Fact]
        public void TheEmailTemplatesWebPartSavesADefaultTemplate()
        {
            string id = ApplicationId();
            int status;
            string page = HostedFarm.CentralAdministration + "/lfsemailtemplates.aspx?AppId=" + id;
            const string Subject = "SELECT Subject FROM DefaultEmailTemplates WHERE MailType = 'INIT' AND LanguageCode = '1033'";
            // The current subject is saved so the finally block can put it back. Single throws
            // unless exactly one default template matches.
            string subject = (string)HostedFarm.Query(Subject).Single()[0];
            try
            {
                FormPage.Open(page).Set("tbMailSubject", "Please read [Title] today").Submit("BtnSave", out status);
                // The save went straight to the DefaultEmailTemplates table, not just to the form.
                Assert.Equal("Please read [Title] today", HostedFarm.Query(Subject).Single()[0]);
            }
            finally
            {
                // Restores the saved subject through the same form, so the table ends as it
                // started.
                FormPage.Open(page).Set("tbMailSubject", subject).Submit("BtnSave", out status);
            }
        }

        [Fact]
        public void TheDiagnosticsWebPartSavesTheTraceRecipients()
        {
            string id = ApplicationId();
            string page = HostedFarm.CentralAdministration + "/lfsdiagnostics.aspx?AppId=" + id;
            int status;
            try
            {
                // The saved value must come back in the field's value attribute when the page is
                // opened again.
                Assert.Contains("The settings have been saved.", FormPage.Open(page).Set("tbEmailLogTo", "carol@contoso.local;dave@contoso.local").Submit("BtnSave", out status));
                Assert.Contains("value=\"carol@contoso.local;dave@contoso.local\"", FormPage.Open(page).Html);
            }
            finally
            {
                // Saves an empty recipients field again after the test.
                FormPage.Open(page).Set("tbEmailLogTo", string.Empty).Submit("BtnSave", out status);
            }
        }
        [Fact]
        public void TheFeaturesProvisionTheReportPagesWithTheirWebPartsAndTheGalleryFiles()
        {
            string id = ApplicationId();
            string site = HostedFarm.CentralAdministration;
            // The gallery's .webpart file names the web part class and assembly. Each report page
            // must then render the root element of its app.
            Assert.Contains("Zenvera.Service.WebControls.lfsLicensingWebPart, Zenvera.Service", HostedFarm.Get(site + "/_catalogs/wp/lfslicensing.webpart"));
            Assert.Contains("ng-controller=\"licensing_controller\"", HostedFarm.Get(site + "/lfslicensing.aspx?AppId=" + id));
            Assert.Contains("ng-controller=\"usersAndGroups_controller\"", HostedFarm.Get(site + "/lfsaudituandg.aspx?AppId=" + id));
            Assert.Contains("<div active-notifications", HostedFarm.Get(site + "/lfsreaders.aspx?AppId=" + id));
            Assert.Contains("ng-controller=\"documentSummary_controller\"", HostedFarm.Get(site + "/lfsowners.aspx?AppId=" + id));
        }

        [Fact]
        public void TheActiveNotificationsReportListsAPublishedDocumentsCycleByOwner()
        {
            // Runs the timer job tests' setup first, so the report has a document to list.
            TimerJobTests.Published();
            string service = HostedFarm.CentralAdministration + "/_vti_bin/rau/rauClientAccess.svc/";
            // The owners list returns the owner as display name, ;#, then the SID.
            Assert.Contains("\"Owner\":\"SharePoint Administrator;#" + TimerJobTests.Owner + "\"", HostedFarm.Get(service + "GetActiveNotificationsOwnersAndTitles"));
            // The first page holds ten items, filtered by the owner SID appended to the query.
            string page = service + "GetActiveNotifications?pageNumber=0&pageSize=10&documentUniqueId=0&ownerSid=";
            Assert.Contains("\"ListTitle\":\"Handbooks\"", HostedFarm.Get(page + TimerJobTests.Owner));
            // An owner SID with no notifications yields an empty JSON array rather than an error.
            Assert.Equal("[]", HostedFarm.Get(page + "S-1-5-21-0-0-0-1"));
        }
    }
}
