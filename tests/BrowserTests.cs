/*
 * Opens each report page in a headless browser run by a node script, and checks the text that
 * script prints. Each test first prepares data with the timer job tests' helpers, by uploading
 * files or running named timer jobs. Open then builds the page URL with the application's id, runs
 * the script, and requires its errors array to be empty before returning the output for the test's
 * own checks.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Zenvera.Service.Tests
{
    /// <summary>
    /// The AngularJS apps of the report web parts, opened in headless Chromium (tests/browser.js)
    /// on the host run in process, on the library, document and jobs of the timer job tests.
    /// </summary>
    public class BrowserTests
    {
        /// <summary>
        /// Reads all of standard output before WaitForExit; waiting first could stall once the
        /// child filled its output pipe. The page name is used twice, as the .aspx path and as the
        /// script's second argument. The script runs from the repository root because its path is
        /// relative.
        /// </summary>
        private static string Open(string page)
        {
            TimerJobTests.Published();
            string url = HostedFarm.CentralAdministration + "/" + page + ".aspx?AppId=" + AdministrationTests.ApplicationId();
            ProcessStartInfo start = new ProcessStartInfo("node", "tests/browser.js \"" + url + "\" " + page)
            {
                WorkingDirectory = TestFarm.Root,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process node = Process.Start(start))
            {
                string shown = node.StandardOutput.ReadToEnd();
                node.WaitForExit();
                Assert.Contains("\"errors\":[]", shown);
                return shown;
            }
        }

        private static void Upload(string name)
        {
            // Uploads a text file of that name into the Handbooks library of the Central
            // Administration site.
            HostedFarm.Action("action=upload&content=text&name=" + name + "&list=" + Uri.EscapeDataString(HostedFarm.CentralAdministration + "/Handbooks"));
        }

        [Fact]
        public void TheUsersAndGroupsAppListsTheGroupsAndShowsTheMembersOfOne()
        {
            TimerJobTests.Published();
            TimerJobTests.RunJob("User, Group and Audience Services");
            // Gives every group a LastVerified of now, so the app has a date to show under Last
            // Verified.
            HostedFarm.Query("UPDATE Groups SET LastVerified = @Now", "@Now", DateTime.Now);
            string shown = Open("lfsaudituandg");
            Assert.Contains("\"groups\":[\"Group: Procedure Readers (SPGroup)\"]", shown);
            Assert.Contains("\"Bob Baker CONTOSO\\\\bob bob@contoso.local\"", shown);
            Assert.Matches("\"dates\":\\[\"Last Verified : \\w+ \\d+, \\d{4}", shown);
        }

        [Fact]
        public void TheLicensingAppOffersActivationAndRefusesAShortOrganisationId()
        {
            string shown = Open("lfslicensing");
            Assert.Contains("Enter your organisation's ID: Value is too short.", shown);
            Assert.Contains("\"activateDisabled\":true", shown);
        }

        [Fact]
        public void TheActiveNotificationsAppPagesThroughTheNotifications()
        {
            TimerJobTests.Published();
            // Ten more documents are uploaded, so the first page is filled with exactly ten
            // entries and the second page is not empty.
            for (int i = 1; i <= 10; i++)
            {
                Upload("page-" + i + ".txt");
            }
            TimerJobTests.RunJob("Document Events");
            string shown = Open("lfsreaders");
            Assert.Matches("\"first\":\\[(\"[^\"]*\",?){10}\\]", shown);
            Assert.Matches("\"second\":\\[\"[^\"]+\"", shown);
            // The backreference \1 fails the test if the second page repeats the first page's
            // array.
            Assert.DoesNotMatch("\"first\":(\\[[^\\]]*\\]),\"second\":\\1", shown);
        }

        [Fact]
        public void TheNotificationsSummaryAppListsCompletedDocumentsAndTheRecipientsOfOne()
        {
            TimerJobTests.Published();
            Upload("summary.txt");
            TimerJobTests.RunJob("Document Events");
            // Moves the due date of the new document's template back by a day, just before the
            // notification job runs.
            HostedFarm.Query("UPDATE EmailTemplates SET DueOn = @Due WHERE DocumentId IN (SELECT Id FROM Documents WHERE Name = 'summary.txt')", "@Due", DateTime.Now.AddDays(-1));
            TimerJobTests.RunJob("Notification Services");
            string shown = Open("lfsowners");
            Assert.Contains("0 of 2 acknowledged", shown);
            Assert.Contains("\"Acknowledgement Bob Baker ", shown);
        }
    }
}
