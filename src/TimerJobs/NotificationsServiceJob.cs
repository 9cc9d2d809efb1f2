/*
 * Drains a database queue of email notifications for each service application instance that the
 * job's service lists. Execute repeatedly calls a select stored procedure that returns one email
 * template's header through output parameters and its recipients as rows, passes them to
 * ProcessNotifications, then calls an update procedure with the template id. ProcessNotifications
 * works in two modes. For recipient categories it runs licence, account and permission checks and
 * then mails each recipient. For other categories it mails the document owner a summary, and when
 * errors were collected Execute makes a second call that mails the owner those errors. Instance
 * fields such as emailTemplateId, baseEmailTemplateId, offsetMinutes, spOwner and lfsWcfService
 * are set by Execute and read by the helpers, so the helpers only hold meaningful values during a
 * run. A final template with no collected errors is marked complete, and survey templates also get
 * their lists locked down and statistics stored.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Runtime.Serialization.Json;
using System.Text;
using Zenvera.Service.Administration;
using Zenvera.Service.Extensions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Claims;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Zenvera.Service.Client;
using Zenvera.Service.Helpers;
using Zenvera.Service.Survey;

namespace Zenvera.Service.TimerJobs
{
    /// <summary>
    /// Most private fields are per-run working state rather than configuration. Execute sets them
    /// for the current application instance and template, and the private helpers read them, so the
    /// helpers must only be called from inside an Execute run.
    /// </summary>
    public class NotificationsServiceJob : SPServiceJobDefinition
    {
        /// <summary>
        /// Name of the child object that Execute reads from the service to get the application
        /// instance names. If that child is missing, Execute logs a critical error and returns
        /// without processing anything.
        /// </summary>
        private const string ApplicationInstanceNames = "lsaServiceApplicationInstanceNames";
        /// <summary>
        /// Event id written with every notification processing entry in the operations log,
        /// including skipped users, failed sends and unexpected exceptions.
        /// </summary>
        private const int NotificationEventId = 4800;
        /// <summary>
        /// Event id used only for licence-related entries, so those entries can be told apart from
        /// ordinary notification failures in the operations log.
        /// </summary>
        private const int LicenceEventId = 4999;

        private const int NewAcknowledgementCategory = 0;
        private const int AcknowledgementReminderCategory = 1;
        private const int OverdueAcknowledgementCategory = 2;
        private const int AcknowledgementOwnerSummaryCategory = 3;
        private const int NewSurveyCategory = 5;
        private const int SurveyReminderCategory = 6;
        private const int OverdueSurveyCategory = 7;
        private const int SurveyOwnerSummaryCategory = 8;

        /// <summary>
        /// Static, so this lock and traceDetails are shared by every instance of the job. Both are
        /// passed by reference to the diagnostics initialiser in each constructor.
        /// </summary>
        private static object _lock = new object();
        public static TraceDetails traceDetails = null;
        private RAULogger rauLogger;
        /// <summary>
        /// Offset taken from the one-shot job property. It is passed to the select procedure as
        /// whole minutes and, when positive, appended with the shifted time to every mail body sent
        /// in that run.
        /// </summary>
        private double offsetMinutes = 0;
        /// <summary>
        /// Template the select procedure is asked to target; -1 means no target. It is reset on
        /// every loop pass and only changes when the job property is present.
        /// </summary>
        private int forEmailTemplateId = -1;
        /// <summary>
        /// Id of the template currently being processed. It is stamped on every collected error and
        /// table row, and passed to the update procedure after each pass, even when the template
        /// had no recipients.
        /// </summary>
        private int emailTemplateId;
        private int baseEmailTemplateId = -1;
        /// <summary>
        /// Owner resolved by GetSpUserForOwner for the current row or finalisation. Mail body
        /// parsing and the survey permission helpers read it.
        /// </summary>
        private SPUser spOwner;
        /// <summary>
        /// Replaced for each application instance in Execute. SetSurveyStatistics and
        /// SetSurveyPermissions reach the current instance's database through it.
        /// </summary>
        private ZenveraForSharePointWCFService lfsWcfService;
        /// <summary>
        /// Created once per Execute call and used to expand list-column tokens in every subject and
        /// body.
        /// </summary>
        private MailHelper mailHelper;
        /// <summary>
        /// Fetched once per Execute call, so all templates in one run are checked against the same
        /// licence snapshot.
        /// </summary>
        private PIDServiceDataResult serviceLicenseData;

        /// <summary>
        /// Used by the timer framework; it takes the title from a constant instead of a name.
        /// </summary>
        public NotificationsServiceJob()
        {
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);
            base.Title = serviceConsts.notificationServiceTimerJobName;
        }

        /// <summary>
        /// Registers the job under the given name and uses that name as the title.
        /// </summary>
        public NotificationsServiceJob(string name, SPService service)
            : base(name, service)
        {
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);
            base.Title = name;
        }

        public override string Description
        {
            get
            {
                return "Processes Lēgeris Notifications.";
            }
        }

        /// <summary>
        /// Each application instance is processed in turn. Inside an instance, one template is
        /// handled per loop pass until the queue is empty, a single offset run has finished, or a
        /// stop is requested after a template completes.
        /// </summary>
        public override void Execute(SPJobState jobState)
        {
            Diagnostics.TraceToDeveloper("++Execute()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

            // Licence data is read here and not re-read per template, so a licence change during a
            // long run takes effect on the next run.
            serviceLicenseData = Services.GetPIDServiceDataInternal(false);
            mailHelper = new MailHelper();

            // The instance names are stored as a child object of the job's service under the
            // constant name above.
            ServiceApplicationInstanceNames appNames = base.Service.GetChild<ServiceApplicationInstanceNames>(ApplicationInstanceNames);

            if (null == appNames)
            {
                string traceInfo = string.Format(" SNO Error no instances found for service application named: {0}", ApplicationInstanceNames);

                Diagnostics.LogToOperations(traceInfo, NotificationEventId, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                return;
            }

            // Each instance has its own database, reached through the service wrapper created
            // below.
            foreach (string appInstanceName in appNames.InstanceNames)
            {
                string traceInfo = string.Format(" processing Notifications queue for application: {0}", appInstanceName);

                Diagnostics.TraceToDeveloper(traceInfo, 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

                ZenveraServiceApplication app = base.Service.GetChild<ZenveraServiceApplication>(appInstanceName);

                // lfsWcfService is replaced per instance, so the survey helpers that read this
                // field act on the current instance's database.
                lfsWcfService = new ZenveraForSharePointWCFService(app);
                // Starts as null. ProcessNotifications replaces it with a fresh dictionary for
                // each template before adding errors, and Execute reads it afterwards to decide on
                // the error-summary call.
                Dictionary<int, List<NotificationError>> notificationsErrors = null;
                int notificationCount = 0;
                // Set when the offset property is consumed. The check at the top of the loop then
                // stops after exactly one template, so an offset run never drains the whole queue.
                bool singleRun = false;
                bool queueEmpty = false;

                try
                {
                    // The loop has three exits: the single-run check, the queue-empty break inside
                    // the reader, and the stop check after the update call. An exception also
                    // leaves it, through the outer catch that rethrows.
                    for (; ; )
                    {
                        if (singleRun)
                        {
                            break;
                        }

                        // A new connection is opened for each template. The same connection is
                        // handed to ProcessNotifications for its per-row lookups, inserts and
                        // completion update.
                        using (SqlConnection sqlConnection = new SqlConnection(lfsWcfService.Database.DatabaseConnectionString))
                        {

                            sqlConnection.Open();

                            // Reset on every pass so that a @BaseId from the previous template
                            // cannot leak into this one when the procedure returns no base id.
                            baseEmailTemplateId = -1;

                            offsetMinutes = 0;

                            // The property is one-shot. It is read, removed and persisted with
                            // Update() so the next scheduled run does not reuse it. The cast
                            // requires the property to have been stored as a double.
                            if (base.Properties.ContainsKey("offsetMinutes"))
                            {
                                offsetMinutes = (double)base.Properties["offsetMinutes"];
                                base.Properties.Remove("offsetMinutes");
                                Update();
                                Diagnostics.TraceToDeveloper(string.Format(" offsetMinutes: {0}", offsetMinutes.ToString()), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
                                singleRun = true;
                            }

                            forEmailTemplateId = -1;

                            // Also one-shot, but stored as a string. A non-numeric value makes
                            // Int32.Parse throw, which reaches the outer catch, is logged and is
                            // rethrown from Execute.
                            if (base.Properties.ContainsKey("forEmailTemplateId"))
                            {
                                forEmailTemplateId = Int32.Parse((string)base.Properties["forEmailTemplateId"]);

                                // if forEmailTemplateId is supplied ensure that it's removed
                                base.Properties.Remove("forEmailTemplateId");
                                Update();

                                Diagnostics.TraceToDeveloper(string.Format(" forEmailTemplateId: {0}", forEmailTemplateId.ToString()), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
                            }

                            // Every parameter except the last two is an output. The template
                            // header comes back through them and the recipients come back as the
                            // result set. A size of -1 on NVarChar means max length.
                            using (SqlCommand sqlCommand = new SqlCommand("[dbo].[procGetNotificationsToBeSentSELECT]"))
                            {
                                sqlCommand.CommandType = CommandType.StoredProcedure;
                                sqlCommand.Connection = sqlConnection;
                                sqlCommand.Parameters.Add("@Id", SqlDbType.Int);
                                sqlCommand.Parameters["@Id"].Direction = ParameterDirection.Output;
                                sqlCommand.Parameters.Add("@BaseId", SqlDbType.Int);
                                sqlCommand.Parameters["@BaseId"].Direction = ParameterDirection.Output;
                                sqlCommand.Parameters.Add("@DueInDays", SqlDbType.Int, -1);
                                sqlCommand.Parameters["@DueInDays"].Direction = ParameterDirection.Output;
                                sqlCommand.Parameters.Add("@DueOn", SqlDbType.DateTime, -1);
                                sqlCommand.Parameters["@DueOn"].Direction = ParameterDirection.Output;
                                sqlCommand.Parameters.Add("@BusinessDescription", SqlDbType.NVarChar, 200);
                                sqlCommand.Parameters["@BusinessDescription"].Direction = ParameterDirection.Output;
                                sqlCommand.Parameters.Add("@Body", SqlDbType.NVarChar, -1);
                                sqlCommand.Parameters["@Body"].Direction = ParameterDirection.Output;
                                sqlCommand.Parameters.Add("@Subject", SqlDbType.NVarChar, 200);
                                sqlCommand.Parameters["@Subject"].Direction = ParameterDirection.Output;
                                sqlCommand.Parameters.Add("@DocumentUniqueId", SqlDbType.UniqueIdentifier);
                                sqlCommand.Parameters["@DocumentUniqueId"].Direction = ParameterDirection.Output;
                                sqlCommand.Parameters.Add("@SiteId", SqlDbType.UniqueIdentifier);
                                sqlCommand.Parameters["@SiteId"].Direction = ParameterDirection.Output;
                                sqlCommand.Parameters.Add("@WebId", SqlDbType.UniqueIdentifier);
                                sqlCommand.Parameters["@WebId"].Direction = ParameterDirection.Output;
                                sqlCommand.Parameters.Add("@ListId", SqlDbType.UniqueIdentifier);
                                sqlCommand.Parameters["@ListId"].Direction = ParameterDirection.Output;
                                sqlCommand.Parameters.Add("@Category", SqlDbType.Int);
                                sqlCommand.Parameters["@Category"].Direction = ParameterDirection.Output;
                                sqlCommand.Parameters.Add("@Final", SqlDbType.Bit);
                                sqlCommand.Parameters["@Final"].Direction = ParameterDirection.Output;
                                sqlCommand.Parameters.Add("@Owner", SqlDbType.NVarChar, 256);
                                sqlCommand.Parameters["@Owner"].Direction = ParameterDirection.Output;
                                sqlCommand.Parameters.Add("@OverdueCC", SqlDbType.NVarChar, -1);
                                sqlCommand.Parameters["@OverdueCC"].Direction = ParameterDirection.Output;
                                sqlCommand.Parameters.Add("@rauEnabledSurveyId", SqlDbType.Int, -1);
                                sqlCommand.Parameters["@rauEnabledSurveyId"].Direction = ParameterDirection.Output;
                                
                                // Convert.ToInt32 rounds the double to the nearest integer, with
                                // halves going to the even number. For example, 2.5 minutes is
                                // sent as 2 and 3.5 as 4.
                                sqlCommand.Parameters.AddWithValue("@offsetMinutes", Convert.ToInt32(offsetMinutes));
                                // -1 is passed when no target template was supplied through the
                                // job property.
                                sqlCommand.Parameters.AddWithValue("@targetEmailTemplateId", forEmailTemplateId);

                                using (SqlDataReader dr = sqlCommand.ExecuteReader())
                                {
                                    // Output parameters of a SqlCommand are only populated once
                                    // its reader is closed, so the reader is closed before any @
                                    // parameter is read in both branches.
                                    if (false == dr.HasRows)
                                    {
                                        dr.Close();

                                        // A non-null subject means a template was returned but it
                                        // has no recipient rows. Its id is kept so the update call
                                        // after this block still receives it. A null subject means
                                        // no template at all, and the break leaves the whole loop,
                                        // skipping the update and stop checks.
                                        if (sqlCommand.Parameters["@Subject"].Value.GetType().Name != "DBNull")
                                        {
                                            traceInfo = string.Format("No recipients found in Notifications table for EmailTemplate Id: {0}", ((int)sqlCommand.Parameters["@Id"].Value).ToString());

                                            Diagnostics.TraceToDeveloper(traceInfo, 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

                                            emailTemplateId = baseEmailTemplateId = (int)sqlCommand.Parameters["@Id"].Value;
                                        }
                                        else
                                        {
                                            Diagnostics.TraceToDeveloper(" Notificatios queue is empty.", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
                                            queueEmpty = true;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        // The rows are copied into a DataTable so the reader can
                                        // be closed. That makes the output parameters readable and
                                        // frees the connection for the per-row commands inside
                                        // ProcessNotifications.
                                        DataTable dt = new DataTable();
                                        dt.Load(dr);

                                        dr.Close();

                                        // Both ids start equal, and baseEmailTemplateId is
                                        // overridden only when @BaseId is non-null. For example,
                                        // with @Id 42 and @BaseId 40 the completion call later
                                        // receives 42 and 40.
                                        emailTemplateId = baseEmailTemplateId = (int)sqlCommand.Parameters["@Id"].Value;

                                        if (sqlCommand.Parameters["@BaseId"].Value.GetType().Name != "DBNull")
                                        {
                                            baseEmailTemplateId = (int)sqlCommand.Parameters["@BaseId"].Value;
                                        }

                                        traceInfo = string.Format(" Processing EmailTemplate Id={0}", emailTemplateId.ToString());
                                        Diagnostics.TraceToDeveloper(traceInfo, 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);

                                        // SmtpException is swallowed without logging, because
                                        // LogSendMailException has already recorded it before any
                                        // rethrow. Other exceptions are logged, and in both cases
                                        // the finally block still runs.
                                        try
                                        {
                                            ProcessNotifications(dt, sqlCommand, sqlConnection, ref notificationCount, ref notificationsErrors);
                                        }
                                        catch (SmtpException)
                                        {
                                        }
                                        catch (Exception ex)
                                        {
                                            traceInfo = string.Format("SNO unxpected error calling ProcessNotifications(): {0}", ex.Message);
                                            Diagnostics.LogToOperations(traceInfo, NotificationEventId, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                                        }
                                        finally
                                        {
                                            // Errors collected during the first call trigger a
                                            // second call in error mode. That call reuses the same
                                            // table, command and dictionary, so the owner is
                                            // mailed every error gathered for this template.
                                            if (null != notificationsErrors && notificationsErrors.Count > 0)
                                            {
                                                // Overwriting the output value only changes what
                                                // ProcessNotifications reads as Category. The error
                                                // call then takes the owner-summary branch, while
                                                // the other header values stay as the select
                                                // returned them.
                                                sqlCommand.Parameters["@Category"].Value = AcknowledgementOwnerSummaryCategory;

                                                try
                                                {
                                                    ProcessNotifications(dt, sqlCommand, sqlConnection, ref notificationCount, ref notificationsErrors, true);
                                                }
                                                catch (SmtpException)
                                                {
                                                }
                                                catch (Exception ex)
                                                {
                                                    traceInfo = string.Format("SNO unxpected error calling ProcessNotifications() for notificationsErrors: {0}", ex.Message);
                                                    Diagnostics.LogToOperations(traceInfo, NotificationEventId, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // EmailTemplate URL may have been supplied but there
                            // may not be any notificaitons to send 
                            using (SqlCommand sqlCommand = new SqlCommand("[dbo].[procGetNotificationsToBeSentUPDATE]"))
                            {
                                sqlCommand.CommandType = CommandType.StoredProcedure;
                                sqlCommand.Connection = sqlConnection;
                                // emailTemplateId holds the id set earlier in this pass, either at
                                // the no-recipient branch or at the row branch. The queue-empty
                                // branch breaks before reaching this call.
                                sqlCommand.Parameters.AddWithValue("@targetEmailTemplateId", emailTemplateId);
                                sqlCommand.ExecuteNonQuery();
                            }

                            // The stop request is honoured only after the current template has
                            // been processed and its update call made, so a template is never left
                            // half-handled by a stop.
                            if (jobState.ShouldStop)
                            {
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The message and stack trace are logged before rethrowing. The rethrow ends
                    // Execute, so later application instances are not processed in this run.
                    string tmp = string.Format(" SNO Unexpected error Exception: {0} {1}", ex.Message, ex.StackTrace);

                    Diagnostics.LogToOperations(tmp, NotificationEventId, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);

                    throw;
                }

                // If the queue emptied, the next instance is processed even when a stop is
                // pending. If the loop ended for a stop or a single offset run, the remaining
                // instances are skipped.
                if (false == queueEmpty && jobState.ShouldStop)
                {
                    break;
                }
            }

            Diagnostics.TraceToDeveloper("--Execute()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }

        /// <summary>
        /// The default first 10 Documents created by Lēgeris users are free but are 
        /// limited to one Acknowledgement and one Questionnaire per Document.
        /// 
        /// Returns true if a document is one of the forst 10 to be created
        /// </summary>
        private static bool FreeForEverDocument(string freeForEverLimit, SPListItem documentItem, int category, bool final)
        {
            // A final new-acknowledgement template is always allowed, without a database query.
            if (category == NewAcknowledgementCategory)
            {
                if (final)
                {
                    return true;
                }
            }

            // The count runs against the service application database reached through the client,
            // not the per-instance connection used by Execute.
            ZenveraForSharePointServiceClient client = new ZenveraForSharePointServiceClient();
            String lsaConnString = client.GetServiceApplicationDatabaseConnectionString();

            using (SqlConnection sqlConnection = new SqlConnection(lsaConnString))
            {
                sqlConnection.Open();

                // Only for the new-acknowledgement category are final templates left out, so each
                // document is counted once per non-final template set.
                string strFinal = category == NewAcknowledgementCategory ? " AND Final = 0 " : "";

                // The common table expression lists the distinct documents that have templates of
                // this category. The query keeps the first @Limit of them by Created, oldest
                // first, and counts whether this document is among them. With a limit of 10, the
                // eleventh oldest document yields 0 and the method returns false.
                string strSQL = string.Format("WITH cte (DocumentId) AS ( SELECT DISTINCT (E.DocumentId) FROM EmailTemplates E WHERE Category = @Category {0})" +
                    "SELECT COUNT(*) from (SELECT TOP(@Limit) DocumentUniqueId FROM cte join Documents D on DocumentId = D.Id Order by Created ASC) t " +
                    "where t.DocumentUniqueId = @DocumentUniqueId", strFinal);

                using (SqlCommand sqlCommand = new SqlCommand(strSQL))
                {
                    sqlCommand.CommandType = CommandType.Text;
                    sqlCommand.Connection = sqlConnection;
                    sqlCommand.Parameters.AddWithValue("@Category", category);
                    // The limit arrives as a string and is parsed here. A non-numeric value throws
                    // out of ProcessNotifications.
                    sqlCommand.Parameters.AddWithValue("@Limit", Int32.Parse(freeForEverLimit));
                    sqlCommand.Parameters.AddWithValue("@DocumentUniqueId", documentItem.UniqueId);

                    // COUNT(*) comes back as an int. It is 1 when the document is within the first
                    // @Limit documents and 0 otherwise.
                    return (int)sqlCommand.ExecuteScalar() == 1;
                }
            }
        }

        /// <summary>
        /// When sendErrors is false, this handles the template returned by the select: it resets
        /// the error dictionary, checks the licence, mails recipients or an owner summary, and
        /// marks a clean final template complete. When sendErrors is true, it only mails the owner
        /// the errors already collected. Header values are read from the select command's output
        /// parameters, so the command must still hold them.
        /// </summary>
        private void ProcessNotifications(DataTable dt, SqlCommand sqlCommand, SqlConnection sqlConnection, ref int notificationCount, ref Dictionary<int, List<NotificationError>> notificationsErrors, bool sendErrors = false)
        {
            Diagnostics.TraceToDeveloper("++ProcessNotifications()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

            // Records which error keys this call has already written to the errors table. Each
            // key's errors are inserted only once, under the Id of the row whose failure triggered
            // the write.
            Dictionary<int, List<NotificationError>> newNotificationErrors = new Dictionary<int, List<NotificationError>>();
            // These casts require non-null outputs. Only Owner, OverdueCC and the survey id are
            // checked for DBNull, and become null, null and -1 when absent.
            String BusinessDescription = (String)sqlCommand.Parameters["@BusinessDescription"].Value;
            String Body = (String)sqlCommand.Parameters["@Body"].Value;
            String Subject = (String)sqlCommand.Parameters["@Subject"].Value;
            Guid DocumentUniqueId = (Guid)sqlCommand.Parameters["@DocumentUniqueId"].Value;
            Guid SiteId = (Guid)sqlCommand.Parameters["@SiteId"].Value;
            Guid WebId = (Guid)sqlCommand.Parameters["@WebId"].Value;
            Guid ListId = (Guid)sqlCommand.Parameters["@ListId"].Value;
            int Category = (int)sqlCommand.Parameters["@Category"].Value;
            bool Final = (bool)sqlCommand.Parameters["@Final"].Value;
            string Owner = sqlCommand.Parameters["@Owner"].Value == DBNull.Value ? null : (string)sqlCommand.Parameters["@Owner"].Value;
            string OverdueCC = sqlCommand.Parameters["@OverdueCC"].Value == DBNull.Value ? null : (string)sqlCommand.Parameters["@OverdueCC"].Value;
            object rauEnabledSurveyIdObj = sqlCommand.Parameters["@rauEnabledSurveyId"].Value;
            int rauEnabledSurveyId = rauEnabledSurveyIdObj == DBNull.Value ? -1 : (int)rauEnabledSurveyIdObj;

            // The site and web are opened from the template's ids and disposed at the end. Every
            // SharePoint lookup in both branches goes through them.
            using (SPSite site = new SPSite(SiteId))
            {
                SPWebApplication webApplication = site.WebApplication;

                using (SPWeb web = site.OpenWeb(WebId))
                {
                    // The document item is the subject of every error message and the source of
                    // list-column tokens in subjects and bodies.
                    SPList list = web.Lists[ListId];
                    SPListItem documentItem = list.GetItemByUniqueId(DocumentUniqueId);

                    // Only the first call resets the caller's dictionary. The error call must keep
                    // it, because its contents are exactly what that call mails.
                    if (false == sendErrors)
                    {
                        // Returned to Execute through ref. It is set to the recipient row count
                        // and not otherwise used in the code shown.
                        notificationCount = dt.Rows.Count;
                        notificationsErrors = new Dictionary<int, List<NotificationError>>(dt.Rows.Count);
                    }

                    switch (Category)
                    {
                        case NewAcknowledgementCategory:
                        case NewSurveyCategory:
                        case AcknowledgementReminderCategory:
                        case SurveyReminderCategory:
                        case OverdueAcknowledgementCategory:
                        case OverdueSurveyCategory:
                            // When true, every recipient row is skipped and its errors are flushed
                            // to the table, but the loop still visits each row.
                            bool doNotprocessNotifications = false;

                            // The licence checks run only in the first call, so the error call
                            // cannot add licence errors to the list it is mailing.
                            if (!sendErrors)
                            {
                                // see #3412
                                if (serviceLicenseData.Expired && serviceLicenseData.ExpiredByDays > 30)
                                {
                                    // The licence errors use key 1 rather than a row Id. The first
                                    // two bands only warn, and the mails are still sent. Adding an
                                    // entry still makes Execute run the error call and keeps a
                                    // final template from being completed in this call. For
                                    // example, 45 days overdue warns, and 95 days blocks every
                                    // row.
                                    if (serviceLicenseData.ExpiredByDays < 60)
                                    {
                                        NotificationErrorMsg ne = new NotificationErrorMsg(NotificationErrorMsg.ErrorNumber.OneOrMoreZenveraSubscriptionRenewalsAreOverdue, string.Empty, string.Empty, documentItem);

                                        AddNotificationError(1, new NotificationError(emailTemplateId, ne.GetMessageEncoding(), NotificationErrorMsg.ErrorNumber.OneOrMoreZenveraSubscriptionRenewalsAreOverdue.ToString().ToSentence()), ref notificationsErrors);

                                        string tmp = ne.GetMessage();

                                        Diagnostics.LogToOperations(tmp, LicenceEventId, EventSeverity.Information, ref rauLogger, traceDetails);
                                    }
                                    else if (serviceLicenseData.ExpiredByDays > 60 && serviceLicenseData.ExpiredByDays <= 90)
                                    {
                                        // This band warns but still lets the notifications
                                        // through, logging at Information severity.
                                        NotificationErrorMsg ne = new NotificationErrorMsg(NotificationErrorMsg.ErrorNumber.OneOrMoreZenveraSubscriptionRenwalsAreOverdueBySixtyOrMoreDays, string.Empty, string.Empty, documentItem);

                                        AddNotificationError(1, new NotificationError(emailTemplateId, ne.GetMessageEncoding(), NotificationErrorMsg.ErrorNumber.OneOrMoreZenveraSubscriptionRenwalsAreOverdueBySixtyOrMoreDays.ToString().ToSentence()), ref notificationsErrors);

                                        string tmp = ne.GetMessage();

                                        Diagnostics.LogToOperations(tmp, LicenceEventId, EventSeverity.Information, ref rauLogger, traceDetails);
                                    }
                                    else if (serviceLicenseData.ExpiredByDays > 90)
                                    {
                                        // Past 90 days the notifications for this template are
                                        // blocked and the entry is logged as critical.
                                        NotificationErrorMsg ne = new NotificationErrorMsg(NotificationErrorMsg.ErrorNumber.OneOrMoreZenveraLicenceSubscriptionsHaveExpiredAndThisNoticationHasNotBeProcessed, string.Empty, string.Empty, documentItem);

                                        AddNotificationError(1, new NotificationError(emailTemplateId, ne.GetMessageEncoding(), NotificationErrorMsg.ErrorNumber.OneOrMoreZenveraLicenceSubscriptionsHaveExpiredAndThisNoticationHasNotBeProcessed.ToString().ToSentence()), ref notificationsErrors);

                                        string tmp = ne.GetMessage();

                                        Diagnostics.LogToOperations(tmp, LicenceEventId, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);

                                        doNotprocessNotifications = true;
                                    }
                                }

                                // The free limit is the value of o1 parsed as an integer. The
                                // per-document check only runs once either running total has
                                // reached that limit. With a limit of 10 and 10 acknowledgements,
                                // documents outside the first 10 are blocked.
                                if (true == serviceLicenseData.isFreeForeverVersion)
                                {
                                    if (Int32.Parse(serviceLicenseData.o1) <= serviceLicenseData.TotalAcknowledgements ||
                                        Int32.Parse(serviceLicenseData.o1) <= serviceLicenseData.TotalQuestionnaires)
                                    {
                                        // is this document one of the first limited number?
                                        if (!FreeForEverDocument(serviceLicenseData.o1, documentItem, Category, Final))
                                        {
                                            // The error is recorded under the licence key 1 and
                                            // every row of the template is then skipped.
                                            NotificationErrorMsg ne = new NotificationErrorMsg(NotificationErrorMsg.ErrorNumber.FreeForEverDocumentLimitExceeded, string.Empty, string.Empty, documentItem);

                                            AddNotificationError(1, new NotificationError(emailTemplateId, ne.GetMessageEncoding(), NotificationErrorMsg.ErrorNumber.FreeForEverDocumentLimitExceeded.ToString().ToSentence()), ref notificationsErrors);

                                            string tmp = ne.GetMessage();

                                            Diagnostics.LogToOperations(tmp, LicenceEventId, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);

                                            doNotprocessNotifications = true;
                                        }
                                    }
                                }

                                // For a paid licence, more system users than licensed users blocks
                                // the whole template. At equal counts the template is still sent.
                                if (false == serviceLicenseData.isFreeForeverVersion &&
                                                (serviceLicenseData.TotalLicensedUsers < serviceLicenseData.TotalSystemUsers))
                                {
                                    NotificationErrorMsg ne = new NotificationErrorMsg(NotificationErrorMsg.ErrorNumber.ZenveraLicensedUserCountHasBeenExceeded, string.Empty, string.Empty, documentItem);

                                    AddNotificationError(1, new NotificationError(emailTemplateId, ne.GetMessageEncoding(), NotificationErrorMsg.ErrorNumber.ZenveraLicensedUserCountHasBeenExceeded.ToString().ToSentence()), ref notificationsErrors);

                                    string tmp = ne.GetMessage();

                                    Diagnostics.LogToOperations(tmp, LicenceEventId, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);

                                    doNotprocessNotifications = true;
                                }
                            }

                            // Each row is one recipient. A row ends in one of three ways: it is
                            // skipped with a log entry only, it is skipped with errors flushed, or
                            // it is mailed and recorded as sent.
                            foreach (DataRow row in dt.Rows)
                            {
                                // Starts from the template-wide licence decision. The checks below
                                // can only turn it off.
                                bool processNotification = doNotprocessNotifications ? false : true;

                                // The row's SID is resolved to a login name and email through the
                                // users table.
                                using (SqlCommand retrieveUserCmd = new SqlCommand("[dbo].[procRetrieveCurrentUserSelect]"))
                                {
                                    retrieveUserCmd.CommandType = CommandType.StoredProcedure;
                                    retrieveUserCmd.Connection = sqlConnection;
                                    retrieveUserCmd.Parameters.AddWithValue("@SID", row["UserSID"]);
                                    using (SqlDataReader dr3 = retrieveUserCmd.ExecuteReader())
                                    {
                                        // A missing user row is only logged. Nothing is added to
                                        // the error dictionary, so this case never reaches the
                                        // owner's error summary.
                                        if (!dr3.HasRows)
                                        {
                                            string tmp = string.Format("SNO Error: no row found in users table ([dbo].[procRetrieveCurrentUserSelect]) for SID: {0}", row["UserSID"]);
                                            Diagnostics.LogToOperations(tmp, NotificationEventId, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                                            continue;
                                        }

                                        dr3.Read();

                                        SPUser user = null;

                                        try
                                        {
                                            // EnsureUser resolves the login on this web and adds
                                            // the user to the site if needed. A failure is treated
                                            // as the user having no access and skips the row
                                            // without flushing errors to the table.
                                            user = web.EnsureUser((string)dr3[dr3.GetOrdinal("LoginName")]);
                                        }
                                        catch (Exception ex)
                                        {
                                            NotificationErrorMsg ne = new NotificationErrorMsg(NotificationErrorMsg.ErrorNumber.UserHasNoAccessRights, (string)dr3[dr3.GetOrdinal("Email")], (string)dr3[dr3.GetOrdinal("LoginName")], documentItem);
                                            AddNotificationError((int)row["Id"], new NotificationError(emailTemplateId, ne.GetMessageEncoding(), ex.Message, ex.StackTrace), ref notificationsErrors);

                                            string tmp = ne.GetMessage() + string.Format(" Exception: {0} {1}", ex.Message, ex.StackTrace);
                                            Diagnostics.LogToOperations(tmp, NotificationEventId, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                                            continue;
                                        }

                                        // The setting is turned off only around the permission
                                        // check and restored in finally, so the rest of the job
                                        // sees the site's default handling. Turned off, a denied
                                        // access throws UnauthorizedAccessException.
                                        site.CatchAccessDeniedException = false;

                                        try
                                        {
                                            // A false result and an access-denied exception are
                                            // handled alike. Both record a no-permission error for
                                            // this row and stop the send.
                                            if (false == documentItem.DoesUserHavePermissions(user, SPBasePermissions.ViewListItems))
                                            {
                                                UserDoesNotHavePermission(row, emailTemplateId, user, documentItem, web, ref notificationsErrors);
                                                processNotification = false;
                                            }
                                        }
                                        catch (UnauthorizedAccessException ex)
                                        {
                                            Diagnostics.TraceToDeveloper(ex.Message, 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

                                            UserDoesNotHavePermission(row, emailTemplateId, user, documentItem, web, ref notificationsErrors);
                                            processNotification = false;
                                        }
                                        finally
                                        {
                                            site.CatchAccessDeniedException = true;
                                        }

                                        // The email column from the users table is checked, not
                                        // user.Email, although the message is later addressed to
                                        // user.Email.
                                        if (String.IsNullOrEmpty((string)dr3[dr3.GetOrdinal("Email")]))
                                        {
                                            NotificationErrorMsg ne = new NotificationErrorMsg(NotificationErrorMsg.ErrorNumber.UserHasNoEmailAddress, user, documentItem);
                                            AddNotificationError((int)row["Id"], new NotificationError(emailTemplateId, ne.GetMessageEncoding()), ref notificationsErrors);

                                            Diagnostics.LogToOperations(ne.GetMessage(), NotificationEventId, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                                            processNotification = false;
                                        }

                                        // The checks that follow do not stop at the first failure,
                                        // so one row can collect several errors under its Id
                                        // before it is skipped.
                                        if ((bool)row["UserDeleted"])
                                        {
                                            NotificationErrorMsg ne = new NotificationErrorMsg(NotificationErrorMsg.ErrorNumber.UserIsADeletedUser, (string)row["Name"], (string)row["Name"], documentItem);
                                            AddNotificationError((int)row["Id"], new NotificationError(emailTemplateId, ne.GetMessageEncoding()), ref notificationsErrors);

                                            Diagnostics.LogToOperations(ne.GetMessage(), NotificationEventId, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                                            processNotification = false;
                                        }

                                        if (!(bool)row["AccountEnabled"])
                                        {
                                            NotificationErrorMsg ne = new NotificationErrorMsg(NotificationErrorMsg.ErrorNumber.UserIsADeletedUser, user, documentItem);
                                            AddNotificationError((int)row["Id"], new NotificationError(emailTemplateId, ne.GetMessageEncoding()), ref notificationsErrors);

                                            Diagnostics.LogToOperations(ne.GetMessage(), NotificationEventId, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                                            processNotification = false;
                                        }

                                        // The reader is closed before the error inserts, because
                                        // they run on the same connection.
                                        if (!processNotification)
                                        {
                                            dr3.Close();

                                            // Every key not yet written in this call is flushed
                                            // here. That includes licence key 1 and keys left by
                                            // earlier rows that were skipped without a flush, so
                                            // those errors reach the table through a later failing
                                            // row.
                                            foreach (KeyValuePair<int, List<NotificationError>> ne in notificationsErrors)
                                            {
                                                if (false == newNotificationErrors.ContainsKey(ne.Key))
                                                {
                                                    newNotificationErrors.Add(ne.Key, ne.Value);

                                                    foreach (NotificationError ne2 in ne.Value)
                                                    {
                                                        LogToNotificationErrorsTable((int)row["Id"], ne2, sqlConnection);
                                                    }
                                                }
                                            }

                                            continue;
                                        }


                                        // Zenvera 360 - see #3340
                                        if (false == GetSpUserForOwner((int)row["Id"], Owner, site, web, ref rauLogger, traceDetails, out spOwner, notificationsErrors))
                                        {
                                            // A failed owner lookup has already recorded an error
                                            // under this row's Id in GetSpUserForOwner. The row is
                                            // skipped without flushing.
                                            continue;
                                        }

                                        // For new-survey notifications, the recipient is granted
                                        // rights on the survey lists before the invitation is
                                        // mailed. The returned error text is not checked here.
                                        switch (Category)
                                        {
                                            case NewSurveyCategory:
                                                {
                                                    SetSurveyPermissions(user, spOwner, rauEnabledSurveyId);
                
                                                    break;
                                                }
                                        }

                                        try
                                        {
                                            // Any failure from here to the sent-record insert,
                                            // including a failed send or an unsupported CC type,
                                            // goes to LogSendMailException for this row.
                                            MailMessage msg = new MailMessage();

                                            msg.IsBodyHtml = true;
                                            msg.BodyEncoding = Encoding.UTF8;

                                            // Built from the template id and row Id. For template
                                            // 42 and row 7 it reads ";#42;#7;#", and it is passed
                                            // only to the body parser.
                                            string hashValues = string.Format(";#{0};#{1};#", emailTemplateId, (int)row["Id"]);

                                            // The same single-entry token map is used for both
                                            // body and subject. The category is looked up in the
                                            // descriptions table by the numeric category code.
                                            Dictionary<string, string> variables = new Dictionary<string, string>(1)
                                            {
                                                {"<CATEGORY>", serviceConsts.EmailTemplateCategoryDescriptions[Category] },
                                            };

                                            // The body is parsed with the survey id and hash
                                            // values. The subject below is parsed with -1 and null
                                            // instead.
                                            msg.Body = mailHelper.ParseForListColumn(Body, documentItem, user, spOwner, sqlCommand, rauEnabledSurveyId, hashValues, variables);

                                            // A missing sender address throws an SmtpException.
                                            // The catch below turns it into a send error for this
                                            // row, and the same happens for every remaining row.
                                            if (null == webApplication.OutboundMailSenderAddress)
                                            {
                                                throw new SmtpException("ERROR SharePoint OutboundMailSenderAddress is not configured");
                                            }

                                            msg.From = new MailAddress(webApplication.OutboundMailSenderAddress);

                                            msg.To.Add(user.Email);

                                            // When an offset is in effect, the shifted local time
                                            // is appended so the mail shows which moment the run
                                            // simulated.
                                            if (offsetMinutes > 0)
                                            {
                                                msg.Body += string.Format("<br/><br/> offsetMinutes: {0} ({1})", offsetMinutes.ToString(), DateTime.Now.AddMinutes(offsetMinutes).ToString());
                                            }

                                            switch (Category)
                                            {
                                                // Only overdue acknowledgements carry the CC.
                                                // Overdue surveys are sent without it even when
                                                // OverdueCC is set.
                                                case OverdueAcknowledgementCategory:
                                                    {
                                                        if (string.IsNullOrEmpty(OverdueCC) == false)
                                                        {
                                                            // The claim provider is created only when a local
                                                            // claim provider manager exists. Otherwise null is
                                                            // passed to the recipient normaliser.
                                                            SPClaimProviderManager claimMgr = SPClaimProviderManager.Local;
                                                            SPActiveDirectoryClaimProvider adClaimProvider = null;
                                                            if (null != claimMgr)
                                                            {
                                                                adClaimProvider = new SPActiveDirectoryClaimProvider("rau");
                                                            }

                                                            string oAccount;
                                                            int rtype;

                                                            // Turns the stored CC value into an account name and
                                                            // a recipient type code.
                                                            DocumentEventsJob.NormaliseRecipient(OverdueCC, adClaimProvider, claimMgr, site, web, out oAccount, out rtype, ref rauLogger);

                                                            // Only a single user can be copied. Any other type
                                                            // throws NotSupportedException before the mail is
                                                            // sent, so the recipient gets nothing and the row is
                                                            // logged as a send failure.
                                                            switch ((serviceConsts.RecipientType)rtype)
                                                            {
                                                                case serviceConsts.RecipientType.User:
                                                                    SPUser spUser = web.EnsureUser(oAccount);
                                                                    msg.CC.Add(spUser.Email);
                                                                    break;
                                                                case serviceConsts.RecipientType.SecGroup:
                                                                default:
                                                                    throw new NotSupportedException(string.Format("Recipient type {0} not yet supported for Owner CC", Enum.GetName(typeof(serviceConsts.RecipientType), rtype)));
                                                            }

                                                        }

                                                        break;
                                                    }
                                            };

                                            // After ParseForListColumn() else [Title] tokens will be replaced with SubjectPrefix
                                            msg.Subject = mailHelper.ParseForListColumn(Subject, documentItem, user, spOwner, sqlCommand, -1, null, variables);

                                            // Both subject and body are UTF-8, matching the body
                                            // encoding set above.
                                            msg.SubjectEncoding = Encoding.UTF8;

                                            // A new SMTP client is created for every message,
                                            // using the web application's outbound mail server.
                                            SPOutboundMailServiceInstance outboundMail = webApplication.OutboundMailServiceInstance;
                                            SmtpClient smtpClient = new SmtpClient(outboundMail.Server.Address);
                                            // The timestamp is taken just before sending and
                                            // stored as the sent time for this row.
                                            DateTime sent = DateTime.Now;
                                            // Any failure here skips the sent record below, so the
                                            // row stays unsent as far as the table is concerned.
                                            smtpClient.Send(msg);

                                            string tmp = string.Format(" email sent to: {0} ({1})", (string)dr3[dr3.GetOrdinal("Email")], user.Email);
                                            Diagnostics.TraceToDeveloper(tmp, 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

                                            // The reader must be closed before the insert below
                                            // runs on the same connection. The extra Close calls
                                            // further down act on an already closed reader.
                                            dr3.Close();

                                            // One row is expected per successful send. Any other
                                            // count is logged as critical, but the mail has
                                            // already gone out.
                                            using (SqlCommand addNotSetSentCmd = new SqlCommand("[dbo].[procAddUserNotificationSentINSERT]"))
                                            {
                                                addNotSetSentCmd.CommandType = CommandType.StoredProcedure;
                                                addNotSetSentCmd.Connection = sqlConnection;
                                                addNotSetSentCmd.Parameters.AddWithValue("@NotificationId", (int)row["Id"]);
                                                addNotSetSentCmd.Parameters.AddWithValue("@EmailTemplateId", emailTemplateId);
                                                addNotSetSentCmd.Parameters.AddWithValue("@Sent", sent);

                                                dr3.Close();   // may as well close here :)

                                                int rowsAffected = addNotSetSentCmd.ExecuteNonQuery();

                                                if (rowsAffected != 1)
                                                {
                                                    tmp = string.Format("SNO Error: Stored procedure [dbo].[procSetUserNotificationSentUPDATE] returned: {0}", rowsAffected);

                                                    Diagnostics.LogToOperations(tmp, NotificationEventId, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                                                }
                                                else
                                                {
                                                    Diagnostics.TraceToDeveloper(string.Format("[dbo].[procAddUserNotificationSentINSERT] NotificationId: {0} EmailTemplateId: {1} Sent: {2}", ((int)row["Id"]).ToString(), emailTemplateId.ToString(), sent.ToString()), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // Closing first frees the connection for the
                                            // errors-table insert made inside
                                            // LogSendMailException.
                                            dr3.Close();   // may as well close here :)

                                            LogSendMailException(ex, emailTemplateId, row, documentItem, web, user, ref notificationsErrors, sqlConnection);
                                        }
                                        finally
                                        {
                                            // Guards the paths that leave the try without closing
                                            // the reader, so the connection is free for the next
                                            // row's commands.
                                            if (false == dr3.IsClosed)
                                            {
                                                dr3.Close();
                                            }
                                        }
                                    }
                                }
                            }

                            break;

                        // Covers the two summary categories, the error call (category 3), and any
                        // unlisted category. Nothing is sent when the template has no owner.
                        default:

                            if (null != Owner)
                            {
                                SPUser owner = null;

                                // The owner is resolved without a site here, unlike
                                // GetSpUserForOwner, which passes the current site.
                                string OwnerInfo = DocumentEventsJob.GetAccountsForSIDS(Owner, null, ref rauLogger, traceDetails, false);

                                // The outer handlers treat SMTP failures and all other failures
                                // differently. See the two catch blocks at the end of this branch.
                                try
                                {
                                    owner = web.EnsureUser(OwnerInfo);

                                    Diagnostics.TraceToDeveloper(" Sending owner summary of Notification History...", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

                                    MailMessage msg = new MailMessage();

                                    msg.IsBodyHtml = true;
                                    msg.BodyEncoding = Encoding.UTF8;

                                    // A missing sender address is caught by the outer
                                    // SmtpException handler and dropped without any log entry.
                                    if (null == webApplication.OutboundMailSenderAddress)
                                    {
                                        throw new SmtpException("ERROR SharePoint OutboundMailSenderAddress is not configured");
                                    }

                                    msg.From = new MailAddress(webApplication.OutboundMailSenderAddress);

                                    msg.To.Add(owner.Email);

                                    msg.SubjectEncoding = Encoding.UTF8;

                                    ZenveraForSharePointServiceClient client = new ZenveraForSharePointServiceClient();
                                    String lsaConnString = client.GetServiceApplicationDatabaseConnectionString();

                                    // The language code is fixed, so only the default template in
                                    // that language is ever used. The format argument comes from
                                    // the three fixed codes below.
                                    string defaultemailTemplate = "SELECT TOP(1) * FROM DefaultEmailTemplates WHERE LanguageCode = '1033' AND MailType = '{0}'";

                                    // The error call uses "NERR". Otherwise the acknowledgement
                                    // summary uses "OWNA", and every other category uses "OWNS".
                                    string query = string.Format(defaultemailTemplate, sendErrors ? "NERR" : Category == AcknowledgementOwnerSummaryCategory ? "OWNA" : "OWNS");

                                    using (SqlConnection lsaConnection = new SqlConnection(lsaConnString))
                                    {
                                        lsaConnection.Open();

                                        // Only the first matching row is read. Its body and
                                        // subject are parsed with the owner standing in as both
                                        // user and owner.
                                        using (SqlCommand cmd = new SqlCommand(query))
                                        {
                                            cmd.CommandType = CommandType.Text;
                                            cmd.Connection = sqlConnection;
                                            using (SqlDataReader rdr = cmd.ExecuteReader())
                                            {
                                                Dictionary<string, string> variables = new Dictionary<string, string>(1)
                                                {
                                                    {"<CATEGORY>", serviceConsts.EmailTemplateCategoryDescriptions[Category] }
                                                };

                                                // With no default template, a built-in body holding
                                                // only the three encoded placeholders is used. The
                                                // subject is chosen by category, and the error call
                                                // falls into the acknowledgement wording because its
                                                // category is forced to 3.
                                                if (rdr.HasRows)
                                                {
                                                    rdr.Read();

                                                    msg.Body = mailHelper.ParseForListColumn(
                                                                (string)rdr[rdr.GetOrdinal("Body")],
                                                                documentItem,
                                                                owner,
                                                                owner,
                                                                sqlCommand,
                                                                -1,
                                                                null,
                                                                variables
                                                            );

                                                    msg.Subject = mailHelper.ParseForListColumn
                                                        (
                                                            (string)rdr[rdr.GetOrdinal("Subject")],
                                                            documentItem,
                                                            owner,
                                                            owner,
                                                            sqlCommand,
                                                            -1,
                                                            null,
                                                            variables
                                                        );
                                                }
                                                else
                                                {
                                                    // The placeholders are HTML-encoded. The
                                                    // replacements below match only these exact encoded
                                                    // tokens, in either the stored template or this
                                                    // fallback.
                                                    msg.Body = "<br/>" + "&lt;ACKNOWLEDGMENTS&gt;" + "<br/>" + "&lt;OVERDUE&gt;" + "<br/>" + "&lt;ERRORS&gt;" + "<br/>";

                                                    if (Category == AcknowledgementOwnerSummaryCategory)
                                                    {

                                                        msg.Subject = mailHelper.ParseForListColumn("Summary of readership acknowledgement for [Title] in [<LIBRARY TITLE>]", documentItem, owner, owner, sqlCommand, -1, null, variables);
                                                    }
                                                    else
                                                    {
                                                        msg.Subject = mailHelper.ParseForListColumn("Summary of questionnaire completion for [Title] in [<LIBRARY TITLE>]", documentItem, owner, owner, sqlCommand, -1, null, variables);
                                                    }


                                                }
                                            }
                                        }


                                    }

                                    // The three lists are filled as HTML list items and then
                                    // swapped into the body in place of the placeholders.
                                    string allAcks = "";
                                    string allOverdues = "";
                                    string allErrors = "";
                                    // In the first call, rows are classified only for the two
                                    // summary categories. Any other category in this branch gets
                                    // the "none recorded" line under all three headings.
                                    if (!sendErrors)
                                    {
                                        foreach (DataRow row in dt.Rows)
                                        {
                                            // Each row starts as the user name, and the text
                                            // appended depends on whether the row has an
                                            // acknowledgement time.
                                            if (Category == AcknowledgementOwnerSummaryCategory ||
                                                Category == SurveyOwnerSummaryCategory)
                                            {
                                                string ack = (string)row["UserName"];


                                                // An unacknowledged row gains text only if it has an
                                                // error. That text is the decoded error message, the
                                                // Created time, and the exception message when
                                                // present.
                                                if (row["Acknowledged"].GetType().Name == "DBNull")
                                                {
                                                    if (row["ErrorMessage"].GetType().Name != "DBNull")
                                                    {
                                                        ack += new NotificationErrorMsg(new SPFieldMultiColumnValue((string)row["ErrorMessage"]), "", "").GetMessage();
                                                        ack += " " + string.Format(" {0} ", ((DateTime)row["Created"]).ToString());
                                                        if (row["ExceptionMessage"].GetType().Name != "DBNull")
                                                        {
                                                            ack += (string)row["ExceptionMessage"];
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    string action;
                                                    if (Category == SurveyOwnerSummaryCategory)
                                                    {
                                                        action = "completed";
                                                    }
                                                    else
                                                    {
                                                        action = "acknowledged";
                                                    }

                                                    // The action word depends on the category. The time
                                                    // is formatted as hours and minutes followed by the
                                                    // day name, day, full month name and year.
                                                    ack += string.Format(" {0} at: {1}", action, ((DateTime)row["Acknowledged"]).ToString("HH:mm on dddd dd MMMMM yyyy"));

                                                    if (row["Comments"].GetType().Name != "DBNull")
                                                    {
                                                        // Comments are user-entered, so they are
                                                        // HTML-encoded before being added to the HTML body.
                                                        ack += string.Format("<br/> Comments: {0}", SPHttpUtility.HtmlEncode((string)row["Comments"]));
                                                    }
                                                }

                                                // An error takes precedence. A row with an error is
                                                // listed under errors even if it was also
                                                // acknowledged, then rows without an acknowledgement
                                                // go to overdue, and the rest to acknowledged.
                                                if (row["ErrorMessage"].GetType().Name != "DBNull")
                                                {
                                                    allErrors += string.Format("<li>{0}</li>", ack);
                                                }
                                                else if (row["Acknowledged"].GetType().Name == "DBNull")
                                                {
                                                    allOverdues += string.Format("<li>{0}</li>", ack);
                                                }
                                                else
                                                {
                                                    allAcks += string.Format("<li>{0}</li>", ack);
                                                }

                                            }
                                        }
                                    }
                                    else
                                    {
                                        // In the error call, every collected error under every key
                                        // is listed, including licence key 1 and the owner keys -1
                                        // and -2.
                                        foreach (KeyValuePair<int, List<NotificationError>> ne in notificationsErrors)
                                        {
                                            foreach (NotificationError ne2 in ne.Value)
                                            {
                                                // Each stored error text is decoded back into a
                                                // message together with its exception details before
                                                // being listed.
                                                allErrors += string.Format("<li>{0}</li>", new NotificationErrorMsg(new SPFieldMultiColumnValue(ne2.ErrorMessage), ne2.ExceptionMessage, ne2.ExceptionStacktrace).GetMessage());

                                                Diagnostics.TraceToDeveloper(string.Format(" sentWithError={0}", ne2.ErrorMessage), 0, TraceSeverity.High, ref rauLogger, traceDetails);
                                            }
                                        }
                                    }
                                    // Each placeholder is replaced once, with either the built
                                    // list or a fixed line saying nothing was recorded, so no raw
                                    // placeholder reaches the owner.
                                    if (!String.IsNullOrEmpty(allAcks))
                                    {
                                        msg.Body = msg.Body.Replace("&lt;ACKNOWLEDGMENTS&gt;", string.Format("<ul>{0}</ul>", allAcks));

                                        Diagnostics.TraceToDeveloper(string.Format(" {0}", allAcks), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);
                                    }
                                    else
                                    {
                                        msg.Body = msg.Body.Replace("&lt;ACKNOWLEDGMENTS&gt;", "<ul><li>There are no acknowledgements recorded.</li></ul>");
                                    }

                                    if (!string.IsNullOrEmpty(allOverdues))
                                    {
                                        msg.Body = msg.Body.Replace("&lt;OVERDUE&gt;", string.Format("<ul>{0}</ul>", allOverdues));

                                        Diagnostics.TraceToDeveloper(string.Format(" {0}", allOverdues), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);
                                    }
                                    else
                                    {
                                        msg.Body = msg.Body.Replace("&lt;OVERDUE&gt;", "<ul><li>There are no overdues recorded.</li></ul>");
                                    }

                                    if (!string.IsNullOrEmpty(allErrors))
                                    {
                                        msg.Body = msg.Body.Replace("&lt;ERRORS&gt;", string.Format("<ul>{0}</ul>", allErrors));

                                        Diagnostics.TraceToDeveloper(string.Format(" {0}", allErrors), 0, TraceSeverity.High, ref rauLogger, traceDetails);
                                    }
                                    else
                                    {
                                        msg.Body = msg.Body.Replace("&lt;ERRORS&gt;", "<ul><li>There are no errors recorded.</li></ul>");
                                    }

                                    // Only SMTP failures during the send are handled here. They
                                    // are recorded under key -1 because no row is involved.
                                    try
                                    {
                                        // Mirrors the recipient mails: a positive offset is shown
                                        // at the foot of the summary.
                                        if (offsetMinutes > 0)
                                        {
                                            msg.Body += string.Format("<br/><br/> offsetMinutes: {0} ({1})", offsetMinutes.ToString(), DateTime.Now.AddMinutes(offsetMinutes).ToString());
                                        }

                                        SPOutboundMailServiceInstance outboundMail = webApplication.OutboundMailServiceInstance;
                                        SmtpClient smtpClient = new SmtpClient(outboundMail.Server.Address);
                                        smtpClient.Send(msg);

                                        string tmp = string.Format(" email sent to: {0} ({1})", owner.LoginName, owner.Email);
                                        Diagnostics.TraceToDeveloper(tmp, 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
                                    }
                                    catch (SmtpException ex)
                                    {
                                        LogSendMailException(ex, emailTemplateId, null, documentItem, web, owner, ref notificationsErrors, sqlConnection);
                                    }
                                }
                                catch (SmtpException)
                                {
                                }
                                catch (Exception ex)
                                {
                                    // Any non-SMTP failure in this branch, such as owner
                                    // resolution, the template query or body parsing, is reported
                                    // as the owner no longer having access, under key -1.
                                    NotificationErrorMsg ne = new NotificationErrorMsg(NotificationErrorMsg.ErrorNumber.OwnerNoLongerHasAccess, OwnerInfo, "", documentItem);
                                    AddNotificationError(-1, new NotificationError(emailTemplateId, ne.GetMessageEncoding(), ex.Message, ex.StackTrace), ref notificationsErrors);

                                    string tmp = ne.GetMessage() + string.Format(" Exception: {0} {1}", ex.Message, ex.StackTrace);
                                    Diagnostics.LogToOperations(tmp, NotificationEventId, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                                }
                            }
                            break;
                    }

                    // notificationsErrors should be initialised for all calls to ProcessNotifications()
                    if (Final && notificationsErrors.Count == 0)
                    {
                        // Survey finalisation happens only for the survey summary. It resolves the
                        // owner, restricts both survey lists to that owner, and stores the
                        // statistics. Any failure throws out of ProcessNotifications before the
                        // template is marked complete.
                        if (Category == SurveyOwnerSummaryCategory)
                        {
                            if (false == GetSpUserForOwner(-2, Owner, site, web, ref rauLogger, traceDetails, out spOwner, notificationsErrors))
                            {
                                // Execute's general handler logs this. The owner error that
                                // GetSpUserForOwner recorded under key -2 then makes Execute's
                                // finally send the error summary.
                                throw new ArgumentNullException("ProcessNotifications was unable to finalise a survey see ULS and event logs");
                            }

                            // Final mode passes no user: the lists' assignments are cut down to
                            // the owner and no recipient grant is made.
                            string err = SetSurveyPermissions(null, spOwner, rauEnabledSurveyId, true);

                            if(!string.IsNullOrEmpty(err))
                            {
                                throw new SPException(err);
                            }

                            // Runs after the permissions are locked, using the survey id from the
                            // select's output parameter.
                            SetSurveyStatistics(rauEnabledSurveyId, ref rauLogger, traceDetails);
                        }

                        // Both the template id and its base id are passed, so both can be marked
                        // complete.
                        using (SqlCommand updateCmd = new SqlCommand("[dbo].[procSetNotificationsCompleteUPDATED]"))
                        {
                            updateCmd.CommandType = CommandType.StoredProcedure;
                            updateCmd.Connection = sqlConnection;

                            // When @BaseId was null these two values are equal.
                            updateCmd.Parameters.AddWithValue("@EmailTemplateId", emailTemplateId);
                            updateCmd.Parameters.AddWithValue("@BasedEmailTemplateId", baseEmailTemplateId);

                            // Add the output parameter for the number of rows affected.
                            updateCmd.Parameters.Add("@RowCount", SqlDbType.Int);
                            updateCmd.Parameters["@RowCount"].Direction = ParameterDirection.Output;

                            // ExecuteNonQuery returns -1 when the server reports no row count.
                            // That is taken as success and the count is read from @RowCount. Any
                            // other return value is logged as an error.
                            int rowsAffected = updateCmd.ExecuteNonQuery();
                            if (rowsAffected != -1)
                            {
                                string tmp = string.Format("SNO Error: Stored procedure [dbo].[procSetNotificationsCompleteUPDATED] returned: {0} EMailTemplateId: {1}", rowsAffected, baseEmailTemplateId.ToString());
                                Diagnostics.LogToOperations(tmp, NotificationEventId, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                            }
                            else
                            {
                                // The output value is only read as text for the trace.
                                string rows = updateCmd.Parameters["@RowCount"].Value.ToString();

                                Diagnostics.TraceToDeveloper(string.Format("[dbo].[procSetNotificationsCompleteUPDATED] baseEmailTemplateId: {0} RowCount: {1}", baseEmailTemplateId.ToString(), rows), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);
                            }
                        }
                    }
                }
            }

            Diagnostics.TraceToDeveloper("--ProcessNotifications()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }

        /// <summary>
        /// Writes one error row immediately on the given connection. It uses the template id field,
        /// not the id carried in the error object.
        /// </summary>
        private void LogToNotificationErrorsTable(int notificationId, NotificationError ne, SqlConnection sqlConnection)
        {
            // Called both for the per-row flush in ProcessNotifications and directly from
            // LogSendMailException, always on the connection of the current template.
            using (SqlCommand sqlCommand = new SqlCommand("[dbo].[procNotificationErrorsINSERT]"))
            {
                sqlCommand.CommandType = CommandType.StoredProcedure;
                sqlCommand.Connection = sqlConnection;
                sqlCommand.Parameters.AddWithValue("@NotificationId", notificationId);
                sqlCommand.Parameters.AddWithValue("@EmailTemplateId", emailTemplateId);
                sqlCommand.Parameters.AddWithValue("@ErrorMessage", ne.ErrorMessage);
                sqlCommand.Parameters.AddWithValue("@ExceptionMessage", ne.ExceptionMessage);
                sqlCommand.Parameters.AddWithValue("@ExceptionStacktrace", ne.ExceptionStacktrace);

                int rowsAffected = sqlCommand.ExecuteNonQuery();
                // Exactly one inserted row is expected. Any other count is logged as critical but
                // does not throw.
                if (rowsAffected != 1)
                {
                    string tmp = string.Format("SNO Error: Stored procedure [dbo].[procNotificationErrorsINSERT] returned: {0}", rowsAffected);

                    Diagnostics.LogToOperations(tmp, NotificationEventId, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                }
                else
                {
                    Diagnostics.TraceToDeveloper(string.Format("[dbo].[procNotificationErrorsINSERT] {0}", ne.ErrorMessage), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);
                }
            }
        }

        /// <summary>
        /// Returns true and sets spOwner when the owner account can be resolved on the web.
        /// Otherwise it records an owner-access error under id, logs it, and returns false with
        /// spOwner null.
        /// </summary>
        private bool GetSpUserForOwner(int id, string owner, SPSite site, SPWeb web, ref RAULogger rauLogger, TraceDetails traceDetails, out SPUser spOwner, Dictionary<int, List<NotificationError>> notificationsErrors)
        {
            // The owner field is converted to an account name through the document events job
            // before EnsureUser is tried.
            string OwnerInfo = DocumentEventsJob.GetAccountsForSIDS(owner, site, ref rauLogger, traceDetails, false);

            // Assigned before the try so the out parameter is set on both paths.
            spOwner = null;
            try
            {
                spOwner = web.EnsureUser(OwnerInfo);
            }
            catch (Exception ex)
            {
                // The dictionary parameter is not ref, but it refers to the caller's object, so
                // the error added below is visible to the caller.
                NotificationErrorMsg ne = new NotificationErrorMsg(NotificationErrorMsg.ErrorNumber.OwnerNoLongerHasAccess, OwnerInfo, "", null, web);
                AddNotificationError(id, new NotificationError(emailTemplateId, ne.GetMessageEncoding(), ex.Message, ex.StackTrace), ref notificationsErrors);

                string tmp = ne.GetMessage() + string.Format(" Exception: {0} {1}", ex.Message, ex.StackTrace);

                Diagnostics.LogToOperations(tmp, NotificationEventId, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the survey row, loads the questionnaire results from its list, totals the
        /// per-question counts, and stores the totals with a JSON copy of the results. If no survey
        /// row exists, zeros and an empty result are still written.
        /// </summary>
        private void SetSurveyStatistics(int rauEnabledSurveyId, ref RAULogger rauLogger, TraceDetails traceDetails)
        {
            int noRequestedRepsonses = 0;
            int noAnswerableQuestions = 0;
            int noResponses = 0;
            int noCorrectAnswers = 0;
            int noIncorrectAnswers = 0;
            int noUnAnswered = 0;
            // Stays empty unless the survey row is found. It holds the JSON text produced by the
            // serialiser.
            string xmlResult = string.Empty;
            // The outer connection stays open while the update below runs on its own separate
            // connection.
            using (SqlConnection sqlConnection = new SqlConnection(lfsWcfService.Database.DatabaseConnectionString))
            {
                sqlConnection.Open();

                // The survey id is passed as a parameter, so the query text itself never changes.
                using (SqlCommand sqlCommand = new SqlCommand("SELECT * FROM rauEnabledSurveys WHERE Id = @Id"))
                {
                    sqlCommand.Connection = sqlConnection;
                    sqlCommand.Parameters.AddWithValue("@Id", rauEnabledSurveyId);

                    try
                    {
                        using (SqlDataReader dr = sqlCommand.ExecuteReader())
                        {
                            // Without a row, the counters keep their zero starting values and the
                            // stored statistics reflect that.
                            if (dr.HasRows)
                            {
                                dr.Read();

                                Guid surveyLocationId = (Guid)dr["SurveyLocationId"];
                                // The stored location id is resolved to site, web and list ids
                                // through the current instance's service.
                                Location surveyLocation = DatabaseHelpers.GetLocation(surveyLocationId, lfsWcfService, ref rauLogger);

                                using (SPSite site = new SPSite(surveyLocation.SiteId))
                                {
                                    using (SPWeb currentWeb = site.OpenWeb(surveyLocation.WebId))
                                    {
                                        SPList questionnaireList = currentWeb.Lists[surveyLocation.ListId];

                                        // The results object gathers the questions and their
                                        // answers from the questionnaire list.
                                        QuestionnaireResults allResults = new QuestionnaireResults(questionnaireList, currentWeb, ref rauLogger, traceDetails);

                                        // compare NumberOfResponsesRequested with the number of rows in the answers list (GetItemCount())
                                        noRequestedRepsonses = allResults.NumberOfResponsesRequested;

                                        noAnswerableQuestions = allResults.Qs.Count;

                                        // The response count is the item count of the
                                        // questionnaire list, looked up again by its ID string.
                                        noResponses += currentWeb.Lists[questionnaireList.ID.ToString()].ItemCount;

                                        // The correct, incorrect and unanswered totals are summed
                                        // over all questions. For example, two questions with 3
                                        // and 4 correct answers give noCorrectAnswers = 7.
                                        foreach (KeyValuePair<string, QuestionAnswer> qa in allResults.Qs)
                                        {
                                            noCorrectAnswers += qa.Value.NumberCorrect;
                                            noIncorrectAnswers += qa.Value.NumberIncorrect;
                                            noUnAnswered += qa.Value.NumberUnAnswered;
                                        }

                                        allResults.ResolveUnanswered();     // *N.B. needs to be called before the the serialisation

                                        // serialise results to store as attribute in rauEnabledSurveys
                                        // mainly for reporting purposes
                                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(QuestionnaireResults));
                                        // The object is written as UTF-8 JSON into memory and
                                        // decoded to a string for storage.
                                        using (MemoryStream ms = new MemoryStream())
                                        {
                                            ser.WriteObject(ms, allResults);

                                            xmlResult = Encoding.UTF8.GetString(ms.ToArray());
                                        }
                                    }
                                }
                            }

                            // Any failure in the read above is wrapped in an SPException carrying
                            // the original as inner exception. ProcessNotifications does not catch
                            // it, so it reaches Execute.
                            dr.Close(); // belts and braces
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new SPException("SNO SetSurveyStatistics()", ex);
                    }
                }

                // The update runs even when the survey row was missing, storing zeros for that
                // survey id.
                using (SqlConnection innerConnection = new SqlConnection(lfsWcfService.Database.DatabaseConnectionString))
                {
                    innerConnection.Open();

                    using (SqlCommand sqlCommand = new SqlCommand("[dbo].[procEnabledSurveyStatsUPDATE]"))
                    {
                        sqlCommand.CommandType = CommandType.StoredProcedure;
                        sqlCommand.Connection = innerConnection;
                        sqlCommand.Parameters.AddWithValue("@EnabledSurveyId", rauEnabledSurveyId);
                        sqlCommand.Parameters.AddWithValue("@NoRequestedRepsonses", noRequestedRepsonses);
                        sqlCommand.Parameters.AddWithValue("@NoResponses", noResponses);
                        sqlCommand.Parameters.AddWithValue("@NoCorrectAnswers", noCorrectAnswers);
                        sqlCommand.Parameters.AddWithValue("@NoIncorrectAnswers", noIncorrectAnswers);
                        sqlCommand.Parameters.AddWithValue("@NoUnAnswered", noUnAnswered);
                        sqlCommand.Parameters.AddWithValue("@NoAnswerableQuestions", noAnswerableQuestions);

                        sqlCommand.Parameters.AddWithValue("@Result", xmlResult);
                        sqlCommand.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty string on success, or a message when the survey list cannot be opened.
        /// In normal mode it makes sure the survey permission level exists and grants the user
        /// access. In final mode it restricts both lists to the owner. Both lists are then limited
        /// to read-own-items.
        /// </summary>
        private string SetSurveyPermissions(SPUser user, SPUser spOwner, int rauEnabledSurveyId, bool final = false)
        {
            // The survey location comes from the current instance's database through
            // lfsWcfService, so that field must already be set.
            Location surveyLocation = DatabaseHelpers.GetSurveyLocationById(rauEnabledSurveyId, lfsWcfService, ref rauLogger);

            SPList targetList;
            SPList targetListDatastore;

            using (SPSite site = new SPSite(surveyLocation.SiteId))
            {
                using (SPWeb web = site.OpenWeb(surveyLocation.WebId))
                {
                    try
                    {
                        // Both references come from the same stored list id, one by Guid and one
                        // by its string form.
                        targetList = web.Lists[surveyLocation.ListId];

                        targetListDatastore = web.Lists[surveyLocation.ListId.ToString()];
                    }
                    catch (Exception)
                    {
                        if (false == string.IsNullOrEmpty(surveyLocation.ListId.ToString()))
                        {
                            return "Exception processing the Survey list: " + surveyLocation.ListId.ToString();
                        }

                        return "Exception processing the Survey Answers List: " + surveyLocation.ListId.ToString();
                    }

                    // The custom permission level is only needed for granting recipients access,
                    // so final mode skips it.
                    if (false == final)
                    {
                        // add role definition
                        try
                        {
                            // Looking the level up by name throws SPException when it does not
                            // exist, and that exception is the cue to create it.
                            SPRoleDefinition roleDefinition = web.RoleDefinitions[serviceConsts.SURVEYPERMISSIONLEVELNAME];
                        }
                        catch (SPException)
                        {
                            // The new level is based on the root web's Contributor level and is
                            // added to the root web.
                            SPWeb rootWeb = site.RootWeb;
                            SPRoleDefinition baseRoleDef = rootWeb.RoleDefinitions.GetByType(SPRoleType.Contributor);

                            SPRoleDefinition newRoleDef = new SPRoleDefinition(baseRoleDef);

                            // XOR with the delete flag and then AND with the original value clears
                            // that flag whether or not it was set. For example, with bits 1011 and
                            // flag 0010: 1011 XOR 0010 = 1001, and 1001 AND 1011 = 1001.
                            newRoleDef.BasePermissions &= (newRoleDef.BasePermissions ^ SPBasePermissions.DeleteListItems);

                            newRoleDef.Name = serviceConsts.SURVEYPERMISSIONLEVELNAME;
                            newRoleDef.Description = "Can view, add, and update Surveys for Zenvera Quiz or Survey";

                            rootWeb.RoleDefinitions.Add(newRoleDef);
                            rootWeb.Update();
                        }
                    }

                    // The same assignment rules are applied to both list references, each followed
                    // by the read-security setting.
                    SetSurveyListsPermissions(user, spOwner, targetList, final);

                    // In SharePoint, ReadSecurity 2 lets users read only their own items, so
                    // respondents cannot see each other's answers.
                    if (targetList.ReadSecurity != 2)
                    {
                        targetList.ReadSecurity = 2;

                        targetList.Update();
                    }

                    SetSurveyListsPermissions(user, spOwner, targetListDatastore, final);
                    if (targetListDatastore.ReadSecurity != 2)
                    {
                        targetListDatastore.ReadSecurity = 2;

                        targetListDatastore.Update();
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// In final mode, or when a list still inherits permissions, it gives the list unique
        /// permissions and removes every assignment except the owner's, adding the owner as
        /// Contributor if missing. Outside final mode it also grants the user the survey level when
        /// the user lacks add or edit rights.
        /// </summary>
        private void SetSurveyListsPermissions(SPUser user, SPUser spOwner, SPList targetList, bool final)
        {
            bool ownerFound = false;

            // Once a list has unique assignments, later non-final calls leave the existing
            // assignments alone and only add the user.
            if (final || false == targetList.HasUniqueRoleAssignments)
            {
                if (false == targetList.HasUniqueRoleAssignments)
                {
                    // Passing true copies the inherited assignments first, and the loop below then
                    // trims them.
                    targetList.BreakRoleInheritance(true);
                }

                // The loop walks backwards so that removing entry i does not shift the entries
                // still to be visited.
                for (int i = targetList.RoleAssignments.Count - 1; i >= 0; i--)
                {
                    // Matching is by upper-cased display name, so an assignment whose member has
                    // the owner's name is kept regardless of case.
                    if (spOwner.Name.ToUpper() != targetList.RoleAssignments[i].Member.Name.ToUpper())
                    {
                        targetList.RoleAssignments.Remove(i);
                    }
                    else
                    {
                        ownerFound = true;
                    }
                }

                // The owner is added only when no assignment with the owner's name survived the
                // trim.
                if (false == ownerFound)
                {
                    SPRoleAssignment spRoleAssignmentOwner = new SPRoleAssignment(spOwner);

                    // The owner's level comes from the list's parent web, not from the root web
                    // where the survey level is created.
                    SPRoleDefinition spRoleDefinitionContributor = targetList.ParentWeb.RoleDefinitions.GetByType(SPRoleType.Contributor);
                    spRoleAssignmentOwner.RoleDefinitionBindings.Add(spRoleDefinitionContributor);

                    targetList.RoleAssignments.Add(spRoleAssignmentOwner);
                }
            }

            // In final mode the user is null and the short-circuit skips the permission call.
            // Outside final mode, the user is granted the survey level only when lacking add or
            // edit rights.
            if (!final && false == targetList.DoesUserHavePermissions(user, SPBasePermissions.AddListItems | SPBasePermissions.EditListItems))
            {
                SPRoleAssignment spRoleAssignmentUser = new SPRoleAssignment(user);

                SPRoleDefinition spRoleDefinitionSurvey = targetList.ParentWeb.RoleDefinitions[serviceConsts.SURVEYPERMISSIONLEVELNAME];
                spRoleAssignmentUser.RoleDefinitionBindings.Add(spRoleDefinitionSurvey);

                targetList.RoleAssignments.Add(spRoleAssignmentUser);
            }
        }

        /// <summary>
        /// Records a no-permission error under the row's Id. It is traced only, not written to the
        /// operations log.
        /// </summary>
        private void UserDoesNotHavePermission(DataRow row, int emailTemplateId, SPUser user, SPListItem documentItem, SPWeb web, ref Dictionary<int, List<NotificationError>> notificationsErrors)
        {
            NotificationErrorMsg ne = new NotificationErrorMsg(NotificationErrorMsg.ErrorNumber.NoPermissionToItem, user, documentItem);
            string tmp = ne.GetMessageEncoding();
            
            AddNotificationError((int)row["Id"], new NotificationError(emailTemplateId, tmp), ref notificationsErrors);

            Diagnostics.TraceToDeveloper(tmp, 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }

        /// <summary>
        /// Appends the error to the list under id, creating the list on first use. Keys are row
        /// Ids, 1 for licence errors, -1 for owner and send errors without a row, and -2 for survey
        /// finalisation.
        /// </summary>
        private void AddNotificationError(int id, NotificationError notificationError, ref Dictionary<int, List<NotificationError>> notificationsErrors)
        {
            // Duplicate ids are allowed: a second error for the same row is added to that row's
            // existing list.
            if (false == notificationsErrors.ContainsKey(id))
            {
                notificationsErrors.Add(id, new List<NotificationError>());
            }

            notificationsErrors[id].Add(notificationError);
        }

        /// <summary>
        /// Records a send failure in three places: the dictionary, the operations log, and the
        /// errors table. When the inner exception reports that the remote server could not be
        /// reached, the exception is rethrown so the caller stops sending.
        /// </summary>
        private void LogSendMailException(Exception ex, int emailTemplateId, DataRow row, SPListItem documentItem, SPWeb web, SPUser user, ref Dictionary<int, List<NotificationError>> notificationsErrors, SqlConnection sqlConnection)
        {
            NotificationErrorMsg ne = new NotificationErrorMsg(NotificationErrorMsg.ErrorNumber.ErrorSendMailTo, user, documentItem);
            string tmp = ne.GetMessageEncoding();

            // The inner message is appended after a double colon when there is one. For example,
            // "Failure sending mail." with inner "Unable to connect to the remote server" gives
            // both messages joined.
            string exceptionMessage = ex.InnerException != null ? ex.Message + " :: " + ex.InnerException.Message : ex.Message;

            // The dictionary entry keeps only the encoded message. The table row written below
            // also carries the exception text appended to it.
            AddNotificationError(row != null ? (int)row["Id"] : -1, new NotificationError(emailTemplateId, tmp, exceptionMessage, ex.StackTrace), ref notificationsErrors);

            tmp += string.Format(" Exception: {0} {1}", exceptionMessage, ex.StackTrace);
            Diagnostics.LogToOperations(tmp, NotificationEventId, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);

            // With no row, as in owner summaries, the table row uses -1 as its notification id.
            int id = row != null ? (int)row["Id"] : -1;
            LogToNotificationErrorsTable(id, new NotificationError(emailTemplateId, tmp, exceptionMessage, ex.StackTrace), sqlConnection);

            // The match is on the exact inner message text. When it matches, the rethrow leaves
            // the recipient loop, and Execute's SmtpException handler absorbs it, so the remaining
            // rows of the template are not mailed in this call.
            if (ex.InnerException != null)
            {
                if (ex.InnerException.Message == "Unable to connect to the remote server")
                {
                    throw ex;
                }
            }
        }
    }
}
