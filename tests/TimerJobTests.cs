/*
 * Runs the service's timer jobs on a hosted farm and checks what they do through the mail pickup
 * folder and the database. Published builds one shared fixture the first time it is called: a
 * library, a category set up through its settings form, one uploaded document and one run of each
 * job. Mails parses every .eml file, and Acknowledge follows the link in a mail to submit the
 * acknowledgement form. Tests then change rows with SQL, rerun jobs by name through RunJob, and
 * filter the resulting mails by recipient and subject rather than counting the whole folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration.Claims;
using Xunit;
using Zenvera.Service.Administration;
using Zenvera.Service.Helpers;
using Zenvera.Service.TimerJobs;

namespace Zenvera.Service.Tests
{
    /// <summary>
    /// The timer jobs run from the host as the timer service runs them, the mails they send
    /// through the SMTP stand-in, and the acknowledgement page.
    /// </summary>
    public class TimerJobTests
    {
        private const string Alice = "S-1-5-21-3623811015-3361044348-30300820-1101";
        internal const string Owner = "S-1-5-21-3623811015-3361044348-30300820-1100";
        private static readonly string Handbooks = HostedFarm.CentralAdministration + "/Handbooks";
        /// <summary>
        /// Holds the category ID read back from enablelibrary; it is static, so after the first
        /// Published call every later call returns at once and all tests share the same library,
        /// document and mails. The reminder test also uses it to reopen the category's settings
        /// form.
        /// </summary>
        private static string category;

        /// <summary>
        /// One parsed message. A header that is missing leaves its field as an empty string,
        /// because an unmatched regex group has an empty Value.
        /// </summary>
        internal sealed class Mail
        {
            internal string To;
            internal string Subject;
            internal string Body;
        }

        /// <summary>
        /// The mails in the pickup folder: their recipients, subjects and decoded bodies.
        /// </summary>
        internal static List<Mail> Mails()
        {
            List<Mail> mails = new List<Mail>();
            // A folder that does not exist yet gives an empty list instead of an exception.
            foreach (string file in Directory.Exists(TestFarm.MailFolder) ? Directory.GetFiles(TestFarm.MailFolder, "*.eml") : new string[0])
            {
                string text = File.ReadAllText(file);
                // The headers end at the first CRLF CRLF, and the body starts four characters
                // later, after that separator.
                int blank = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                string headers = text.Substring(0, blank);
                string body = text.Substring(blank + 4);
                // Lines are split only on \n, so the Multiline patterns match the \r that ends
                // each header line. A base64 body is decoded as UTF-8, and any other body is kept
                // as it is.
                mails.Add(new Mail
                {
                    To = Regex.Match(headers, "^To: (.*)\r$", RegexOptions.Multiline).Groups[1].Value,
                    Subject = Regex.Match(headers, "^Subject: (.*)\r$", RegexOptions.Multiline).Groups[1].Value,
                    Body = headers.Contains("Content-Transfer-Encoding: base64") ? Encoding.UTF8.GetString(Convert.FromBase64String(body)) : body
                });
            }
            return mails;
        }

        /// <summary>
        /// Builds the job's full title from a fixed prefix plus the short name, escapes it, and
        /// returns the host's text reply. The users test expects that reply to start with "Ran ".
        /// </summary>
        internal static string RunJob(string name)
        {
            return HostedFarm.Action("action=runjob&name=" + Uri.EscapeDataString("Lēgeris for SharePoint " + name));
        }

        /// <summary>
        /// A library whose category notifies Alice and the SharePoint group Procedure Readers
        /// (Alice, Bob), owned by the administrator, with a document published in it and both
        /// jobs run, once.
        /// </summary>
        internal static void Published()
        {
            if (category != null)
            {
                return;
            }
            // The service application and Central Administration features must exist before the
            // library is made and enabled.
            HostedFarm.ServiceApplication();
            HostedFarm.CentralAdministrationFeatures();
            HostedFarm.Action("action=newlist&url=" + Uri.EscapeDataString(HostedFarm.CentralAdministration + "/") + "&title=Handbooks&listurl=Handbooks&template=101&versioning=true");
            category = Regex.Match(HostedFarm.Action("action=enablelibrary&defaults=true&list=" + Uri.EscapeDataString(Handbooks)), @"library reading category (\d+)").Groups[1].Value;
            string readers = Regex.Match(HostedFarm.Action("action=groups&url=" + Uri.EscapeDataString(HostedFarm.CentralAdministration + "/")), @"group (\d+) Procedure Readers").Groups[1].Value;
            int status;
            // Each setting is written as a pair: its cbInherit field is set to null and its own
            // field gets the value. The addressees are Alice's SID and the group ID, separated by
            // a comma.
            FormPage.Open(HostedFarm.CentralAdministration + "/Lists/rausettings/EditForm.aspx?ID=" + category)
                .Set("cbIsJustATemplate", null)
                .Set("cbInheritAcknowledgementAddressees", null).Set("txtAcknowledgementAddressees", Alice + "," + readers)
                .Set("cbInheritAcknowledgementDueDays", null).Set("txtAcknowledgementDueDays", "7")
                .Set("cbInheritOwner", null).Set("txtOwner", Owner)
                .Submit("save", out status);
            // A 302 redirect is how the settings form reports a save; any other status fails the
            // fixture.
            Assert.Equal(302, status);
            HostedFarm.Action("action=upload&content=text&name=handbook.txt&list=" + Uri.EscapeDataString(Handbooks));
            // Document Events must run first because it turns the upload into EmailTemplates rows.
            // Notification Services then sends the mails for them.
            RunJob("Document Events");
            RunJob("Notification Services");
        }

        private static string Acknowledge(string subjectEnd)
        {
            // EndsWith matches both the first request and the reminder subjects. First throws if
            // Alice has no such mail.
            Mail mail = Mails().First(m => m.To == "alice@contoso.local" && m.Subject.EndsWith(subjectEnd, StringComparison.Ordinal));
            // The link is the single-quoted href that points at rauAcknowledgeRead.aspx. The
            // method returns the page's reply to the submitted form.
            string link = Regex.Match(mail.Body, "href='([^']*rauAcknowledgeRead.aspx[^']*)'").Groups[1].Value;
            int status;
            return FormPage.Open(link).Set("comments", "Read twice").Submit("acknowledge", out status);
        }

        [Fact]
        public void APublishedDocumentIsMailedToEachOfItsCategorysRecipients()
        {
            Published();
            List<Mail> mails = Mails().Where(m => m.Subject == "Please read and acknowledge handbook.txt in Handbooks").ToList();
            // Alice is an addressee both directly and through Procedure Readers, yet only two
            // mails are expected, one each for Alice and Bob, so she receives a single mail.
            Assert.Equal(new[] { "alice@contoso.local", "bob@contoso.local" }, mails.Select(m => m.To).OrderBy(t => t));
            string body = mails.First(m => m.To == "alice@contoso.local").Body;
            Assert.Contains("<p>Dear Alice,</p><p>Please read the document handbook.txt in Handbooks within 7 days", body);
            Assert.Contains("<a href='" + Handbooks + "/Forms/DispForm.aspx?ID=1'>Open the document</a>", body);
            Assert.Contains("Regards,<br/>SharePoint Administrator", body);
        }

        [Fact]
        public void AnAcknowledgementThroughTheMailsLinkReachesTheOwnersSummary()
        {
            Published();
            Assert.Contains("your acknowledgement has been recorded", Acknowledge("handbook.txt in Handbooks"));
            Assert.Single(HostedFarm.Query("SELECT N.Id FROM Notifications N INNER JOIN EmailTemplates E ON E.Id = N.EmailTemplateId INNER JOIN Documents D ON D.Id = E.DocumentId "
                + "WHERE D.Name = 'handbook.txt' AND N.UserSID = @Sid AND N.Acknowledged IS NOT NULL AND N.Comments = 'Read twice'", "@Sid", Alice));

            // Moving the Category 3 template's DueOn to yesterday makes it due at the next
            // Notification Services run. That run must mail the owner a summary naming both the
            // reader who acknowledged, with her comment, and the one who has not.
            HostedFarm.Query("UPDATE EmailTemplates SET DueOn = @Due WHERE Category = 3 AND DocumentId IN (SELECT Id FROM Documents WHERE Name = 'handbook.txt')", "@Due", DateTime.Now.AddDays(-1));
            RunJob("Notification Services");
            Mail summary = Mails().Single(m => m.To == "spadmin@contoso.local" && m.Subject.EndsWith("handbook.txt in Handbooks", StringComparison.Ordinal));
            Assert.Contains("Alice Archer", summary.Body);
            Assert.Contains("Read twice", summary.Body);
            Assert.Contains("Bob Baker", summary.Body);
        }

        [Fact]
        public void RemindersFallBeforeTheDueDateAndGoOnlyToThoseWhoHaveNotAcknowledged()
        {
            Published();
            int status;
            FormPage.Open(HostedFarm.CentralAdministration + "/Lists/rausettings/EditForm.aspx?ID=" + category)
                .Set("cbInheritAcknowledgementReminderDays", null).Set("txtAcknowledgementReminderDays", "6")
                .Set("cbInheritAcknowledgementReminderRepeats", null).Set("txtAcknowledgementReminderRepeats", "3")
                .Set("cbInheritAcknowledgementSendOverDueEmail", null).Set("cbAcknowledgementSendOverDueEmail", "on")
                .Submit("save", out status);
            // An event of another farm queued first is skipped, not the end of the batch.
            HostedFarm.Query("INSERT INTO Locations (Id, FarmId, SiteId, WebId, ListId) VALUES (@Id, NEWID(), NEWID(), NEWID(), NEWID()) "
                + "INSERT INTO Events (LocationId, EventType, DocumentId, DocumentObj) SELECT TOP (1) @Id, EventType, DocumentId, DocumentObj FROM Events", "@Id", Guid.NewGuid());
            HostedFarm.Action("action=upload&content=text&name=rules.txt&list=" + Uri.EscapeDataString(Handbooks));
            RunJob("Document Events");
            const string Templates = "SELECT E.Category, E.DueInDays, E.DueOn FROM EmailTemplates E INNER JOIN Documents D ON D.Id = E.DocumentId WHERE D.Name = 'rules.txt' ORDER BY E.Id";
            List<object[]> templates = HostedFarm.Query(Templates);
            // With 7 due days, 6 reminder days and 3 repeats, the rows are the request (0:7),
            // reminders at 2, 4 and 6 days before the due date (1:2, 1:4, 1:6), then 2:0 and 3:0.
            Assert.Equal(new[] { "0:7", "1:2", "1:4", "1:6", "2:0", "3:0" }, templates.Select(t => t[0] + ":" + t[1]));
            // The 1:6 reminder falls 6 days before a due date 7 days out, so it is due today plus
            // 1. The 2:0 row is due today plus 7, on the due date itself.
            Assert.Equal(DateTime.Today.AddDays(1), ((DateTime)templates[3][2]).Date);
            Assert.Equal(DateTime.Today.AddDays(7), ((DateTime)templates[4][2]).Date);

            RunJob("Notification Services");
            Acknowledge("rules.txt in Handbooks");
            // Pulls the 6-day reminder's DueOn to a minute ago so the next run sends it. Alice has
            // already acknowledged, so only Bob should receive it.
            HostedFarm.Query("UPDATE EmailTemplates SET DueOn = @Due WHERE Category = 1 AND DueInDays = 6", "@Due", DateTime.Now.AddMinutes(-1));
            RunJob("Notification Services");
            Assert.Equal(new[] { "bob@contoso.local" }, Mails().Where(m => m.Subject == "Reminder: please acknowledge rules.txt in Handbooks").Select(m => m.To));
        }

        [Fact]
        public void RecipientsThatNoLongerResolveKeepTheirPlaceAndAreSkipped()
        {
            // Calls the job helpers in process against a site object, without going through the
            // host's action page.
            TestFarm.Load();
            SPSite site = new SPSite(HostedFarm.Intranet + "/");
            RAULogger logger = null;
            TraceDetails details = null;
            object gate = new object();
            // InitialiseDiagnostics fills logger and details through their ref parameters, and
            // both are passed to the calls below.
            ServiceHelpers.InitialiseDiagnostics(new MailHelper(), ref gate, ref details, ref logger);
            // The SID 999 does not resolve, but its place is kept as an empty entry before the
            // comma, so the output lines up with the input list.
            Assert.Equal(",CONTOSO\\alice", DocumentEventsJob.GetAccountsForSIDS("999," + Alice, site, ref logger, details));

            string name;
            int type;
            DocumentEventsJob.NormaliseRecipient("c:0+.w|S-1-5-21-3623811015-3361044348-30300820-2199", new SPActiveDirectoryClaimProvider("rau"), SPClaimProviderManager.Local, site, site.RootWeb, out name, out type, ref logger);
            // A SID that cannot be resolved comes back with type -1.
            Assert.Equal(-1, type);
        }

        [Fact]
        public void AColumnTokenWithACountKeepsThatManyCharacters()
        {
            TestFarm.Load();
            SPWeb web = new SPSite(HostedFarm.Intranet + "/").RootWeb;
            SPListItem item = web.Lists[web.Lists.Add("Tokens", string.Empty, SPListTemplateType.GenericList)].AddItem();
            item["Title"] = "handbook";
            // The count 3 keeps the first three characters of "handbook", and the test expects
            // them back as "Han".
            Assert.Equal("Han", new MailHelper().ParseForListColumn("[Title(3)]", item, null, null, null));
        }

        [Fact]
        public void TheUsersJobBringsStoredUsersAndGroupMembersInLineWithTheDirectory()
        {
            Published();
            const string Bob = "S-1-5-21-3623811015-3361044348-30300820-1102";
            const string Gone = "S-1-5-21-3623811015-3361044348-30300820-1199";
            // Puts the stored rows out of step with the directory: Bob gets a stale email, Alice a
            // lower-case login, a user the directory lacks is added, and Bob's group membership is
            // removed.
            HostedFarm.Query("UPDATE Users SET Email = 'old@contoso.local' WHERE SID = @Sid", "@Sid", Bob);
            HostedFarm.Query("UPDATE Users SET LoginName = 'contoso\\alice' WHERE SID = @Sid", "@Sid", Alice);
            HostedFarm.Query("INSERT INTO Users (SID, Name, Email, LoginName) VALUES (@Sid, 'Gone Away', 'gone@contoso.local', 'CONTOSO\\gone')", "@Sid", Gone);
            HostedFarm.Query("DELETE FROM GroupMembership WHERE UserSID = @Sid", "@Sid", Bob);

            Assert.StartsWith("Ran ", RunJob("User, Group and Audience Services"));
            // After the job, Bob's email is restored, the extra user is marked deleted, and Bob's
            // membership is back. Alice's membership is not marked deleted despite the changed
            // login case.
            Assert.Equal("bob@contoso.local", HostedFarm.Query("SELECT Email FROM Users WHERE SID = @Sid", "@Sid", Bob).Single()[0]);
            Assert.Equal(true, HostedFarm.Query("SELECT UserDeleted FROM Users WHERE SID = @Sid", "@Sid", Gone).Single()[0]);
            Assert.Single(HostedFarm.Query("SELECT Id FROM GroupMembership WHERE UserSID = @Sid", "@Sid", Bob));
            Assert.Empty(HostedFarm.Query("SELECT Id FROM GroupMembership WHERE UserSID = @Sid AND UserDeleted = 1", "@Sid", Alice));
        }

        [Fact]
        public void TheJobsTraceIsMailedToTheLogRecipients()
        {
            Published();
            string settings = "action=appproperty&name=Services&key=";
            // The two recipients are given separated by a semicolon, and the trace mail is
            // expected to list them joined by a comma and a space.
            HostedFarm.Action(settings + "SVC_emailLogTo&value=" + Uri.EscapeDataString("carol@contoso.local;dave@contoso.local"));
            HostedFarm.Action(settings + "SVC_emailForCriticalErrorOnly&value=False");
            string ran;
            try
            {
                ran = RunJob("User, Group and Audience Services");
            }
            finally
            {
                // Clearing SVC_emailLogTo in finally stops later job runs in other tests from
                // mailing traces, even when this run throws.
                HostedFarm.Action(settings + "SVC_emailLogTo");
            }
            Mail trace = Mails().FirstOrDefault(m => m.To == "carol@contoso.local, dave@contoso.local" && m.Subject.StartsWith("Log: ", StringComparison.Ordinal));
            // On failure the message shows the job's reply and every mail's recipient and subject.
            Assert.True(trace != null, ran + string.Join("|", Mails().Select(m => m.To + ":" + m.Subject)));
            Assert.Contains("UsersGroupsAndAudiencesJob", trace.Body);
        }
    }
}
