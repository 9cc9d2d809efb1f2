/*
 * Serves web requests for a SharePoint document notification feature and manages the farm's
 * licence records. Most query methods get a connection string from the service client, run one
 * stored procedure or SELECT against the service application database, and map each row into a
 * result object. In that mapping, database NULLs become empty strings, zero or a 1900-01-01
 * placeholder date. The two targeting methods read a list's property bag to find its shadow list,
 * then look up the item's reading category under elevated privileges; the flags they collect go
 * into instance fields before the result is built. The licence methods decrypt stored PID strings
 * into sprd objects, check them against the farm and any earlier record, and save accepted ones as
 * children of the farm service. The static shadow list helpers are only allowed when
 * PIdOptionsCheck finds a matching options licence in that same data.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Services;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Syndication;
using System.ServiceModel.Web;
using Zenvera.Service.Helpers;
using Zenvera.SharePoint.Common.Configuration;
using Zenvera.SharePoint.Common.ServiceLocation;
using Zenvera.Service.TimerJobs;
using System.Data.SqlClient;
using System.Data;
using Zenvera.SharePoint.Common.Data;
using Zenvera.SharePoint.Common.PID;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using Zenvera.Service.Administration;
using System.Security.Cryptography;



namespace Zenvera.Service.Client
{
    /// <summary>
    /// Summary description for Services
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [FaultProvier]
    public class Services: IrauClientAccess
    {
        /// <summary>
        /// Message for the NotSupportedException that LFSAddShadowList and
        /// LFSRegisterLibraryToShadowList throw when PIdOptionsCheck(1) finds no options licence
        /// with that number.
        /// </summary>
        private const string SDKNOTLICENCED = "The Zenvera Developer SDK Option is not licenced for use in this SharePoint farm";

        /// <summary>
        /// Static, so one lock object is shared by every instance; it is passed by reference to
        /// ServiceHelpers.InitialiseDiagnostics together with traceDetails.
        /// </summary>
        private static object _lock = new object();
        /// <summary>
        /// Static, so whatever InitialiseDiagnostics stores here is shared by all instances and
        /// requests, not only the instance that created it.
        /// </summary>
        public static TraceDetails traceDetails = null;
        /// <summary>
        /// Per-instance logger, handed to InitialiseDiagnostics by reference in the constructor.
        /// </summary>
        private RAULogger rauLogger;

        /// <summary>
        /// The response flags are kept as the strings "True" and "False" because the targeting
        /// methods copy them straight into their result objects. They are written inside the
        /// elevated delegate and read after it returns. Each flag keeps its default when a gate in
        /// those methods fails.
        /// </summary>
        private string _result = "False";
        private string editReadingCategory = "False";
        private string readingCategory = string.Empty;
        private string editUrl = string.Empty;
        private string requiresSurvey = "False";

        /// <summary>
        /// Static but reassigned on every construction, so all instances share whichever
        /// IConfigManager was resolved last.
        /// </summary>
        private static IConfigManager configMgr;

        /// <summary>
        /// These are set only when a targeting method reaches the shadow list; otherwise they stay
        /// null in the returned result.
        /// </summary>
        private string shadowListLocationId;
        private string shadowListItemUniqueId;
        /// <summary>
        /// Forwarded to the licence methods and copied into each result's isDEBUG flag.
        /// </summary>
        private bool isDebug;
        /// <summary>
        /// Set from listId and itemId before the elevated block; targetItem is then handed to
        /// LocateReadingCategory inside it.
        /// </summary>
        private SPList currentList;
        private SPListItem targetItem;
        /// <summary>
        /// Passed by reference to LocateReadingCategory.IsDocumentTargeted, which can fill them
        /// with the target item's column states and inherited values.
        /// </summary>
        private SPFieldMultiColumnValue m_targetReadingCategoryColumnStates;
        private SPFieldMultiColumnValue m_targetInheritedColumnValues;


        public Services()
        {
            // Resolved through the service locator on every construction; because the field is
            // static, the last constructed instance decides what every instance sees.
            configMgr = SharePointServiceLocator.GetCurrent().GetInstance<IConfigManager>();
            // Sets up tracing: the lock and the trace details are shared statics, while the logger
            // belongs to this instance.
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);
        }


        #region Zenvera JS constants
        /// <summary>
        /// Returns the values the client script needs: the version taken from lfsAssembly, a debug
        /// flag and the PID service address. Nothing is read from configuration, so the debug flag
        /// in the result is fixed at false and the address is a constant.
        /// </summary>
        public JSConstantsResult JSConstants()
        {
            var result = new JSConstantsResult();
            result.fileVersion = lfsAssembly.Version;
            var debugMode = false;
            result.isDebug = debugMode;
            var pidService = "http://licensing-service.example/";
            result.lfsPidService = pidService;
            return result;
        }
        #endregion

        #region Lēgeris service application
        public CreateDocumentReadingCategoryResult CreateDocumentReadingCategory(string itemId, string listId)
        {
            // Throws on every call, so no caller of this operation ever gets a result object.
            throw new NotImplementedException("CreateDocumentReadingCategory is currently not support because of impact on complexity of usability.");
        }
        #endregion

        #region User queries
        /// <summary>
        /// Returns every row of the procGetAllOwnersSELECT stored procedure as name, SID and id
        /// triples. The connection string is fetched from the service client on each call, and the
        /// using blocks dispose the connection, the command and the reader.
        /// </summary>
        public List<GetAllOwnersResult> GetAllOwners()
        {
            var result = new List<GetAllOwnersResult>();
            var client = new ZenveraForSharePointServiceClient();

            using (var sqlCon = new SqlConnection(client.GetServiceApplicationDatabaseConnectionString()))
            {
                sqlCon.Open();
                // The command is given a bare procedure name, so CommandType must be set to
                // StoredProcedure before it runs.
                using (var sqlCmd = new SqlCommand("[dbo].[procGetAllOwnersSELECT]"))
                {
                    sqlCmd.CommandType = CommandType.StoredProcedure;
                    sqlCmd.Connection = sqlCon;

                    try
                    {
                        using (SqlDataReader reader = sqlCmd.ExecuteReader())
                        {
                            // An empty result set skips the loop and returns an empty list.
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    // The columns are cast directly, so a NULL in Name, SID or Id
                                    // raises InvalidCastException for that row.
                                    result.Add(new GetAllOwnersResult()
                                    {
                                        Name = (string)reader[reader.GetOrdinal("Name")],
                                        SID = (string)reader[reader.GetOrdinal("SID")],
                                        Id = (int)reader[reader.GetOrdinal("Id")]
                                    });
                                }
                            }
                        }

                    }
                    catch (Exception)
                    {

                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Lists each distinct owner and title pair among active notifications. Both parts are
        /// packed as "value;#id" strings for the client to split.
        /// </summary>
        public List<GetActiveNotificationsOwnersAndTitlesResult> GetActiveNotificationsOwnersAndTitles()
        {
            var result = new List<GetActiveNotificationsOwnersAndTitlesResult>();
            var client = new ZenveraForSharePointServiceClient();

            using (var sqlCon = new SqlConnection(client.GetServiceApplicationDatabaseConnectionString()))
            {
                sqlCon.Open();

                // Both columns are joined in SQL. Owner becomes "name;#sid" and UniqueTitle
                // becomes "title;#DId", with DId converted to varchar(64) so it can be appended.
                // DISTINCT works on the combined strings, so one title with two DIds gives two
                // rows, each with its own owner.
                var selectClause = "SELECT DISTINCT [Owner] + ';#' + OwnerSid AS Owner, Title + ';#' + CONVERT(varchar(64), DId) AS UniqueTitle FROM ActiveDocumentNotifications";

                using (var sqlCmd = new SqlCommand(selectClause))
                {
                    sqlCmd.CommandType = CommandType.Text;
                    sqlCmd.Connection = sqlCon;

                    try
                    {
                        // The reader is closed before the connection's using block ends, so the
                        // connection is free again when the method returns.
                        using (SqlDataReader reader = sqlCmd.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    result.Add(new GetActiveNotificationsOwnersAndTitlesResult()
                                    {
                                        Owner = (string)reader[reader.GetOrdinal("Owner")],
                                        UniqueTitle = (string)reader[reader.GetOrdinal("UniqueTitle")]
                                    });
                                }
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        // Any read failure is wrapped in a FaultException that carries the
                        // original message, so the caller gets a fault and not a partial list.
                        throw new FaultException("GetActiveNotificationsOwnersAndTitles() There was a problem reading from the database: " + e.Message);
                    }
                }
            }

            return result;
        }
        #endregion

        #region Notification queries
        /// <summary>
        /// Returns one page of completed notification summaries. pageNumber counts from zero. Each
        /// row also carries TotalRows, the number of rows that match the owner filter, and
        /// TotalDocuments, the number of distinct VersionsId values in CompletedNotifications with
        /// no filter applied, so the client can draw a pager from any single row.
        /// </summary>
        public List<GetRecentNotificationsResult> GetRecentNotifications(int pageNumber, int pageSize, string orderBy, string ownerSid)
        {
            // pageSize is only the starting capacity of the list; a negative pageSize makes this
            // constructor throw ArgumentOutOfRangeException before any SQL runs.
            var result = new List<GetRecentNotificationsResult>(pageSize);
            var client = new ZenveraForSharePointServiceClient();

            using (var sqlCon = new SqlConnection(client.GetServiceApplicationDatabaseConnectionString()))
            {
                sqlCon.Open();

                // orderBy is placed into the SQL text, not passed as a parameter, so it is checked
                // first. Only word characters, whitespace, commas, dots and square brackets are
                // allowed. "Created DESC, [Title]" passes, while "Title; Name" is rejected with a
                // fault. A null orderBy is tested as an empty string.
                if (!Regex.IsMatch(orderBy ?? string.Empty, @"^[\w\s,\.\[\]]*$"))
                {
                    throw new FaultException("GetRecentNotifications() The sort order is not valid");
                }

                #region Query
                // Paging is done in SQL with row_number over the requested order. For pageNumber 2
                // and pageSize 10 the outer filter keeps rowNumber BETWEEN 21 AND 30. COUNT(*)
                // OVER() is worked out inside the subquery before that filter, so TotalRows covers
                // the whole filtered set. An ownerSid of "0" adds no WHERE clause; any other
                // value, null included, filters on @ownerSid.
                var selectClause = String.Format(
                    @"DECLARE @Docs AS INT SET @Docs = (SELECT COUNT(DISTINCT VersionsId) as TotalDocuments FROM CompletedNotifications) 
                    SELECT * FROM 
                    ( SELECT row_number() OVER ( ORDER BY {0}) AS rowNumber, 
                COUNT(*) Over() as TotalRows,
               @Docs as TotalDocuments,
               FarmTitle, ListTitle, WebTitle, SiteTitle, Title, Name, Version, VersionsId, Created, 
                HadNotificationCycle, NoNotifications, NoNotifySentOk, NoNotifySendErorrs, NotificationCycleCompleted, 
                HadAcknowledgementCycle, NoAcknowledgements, NoAckSendErrors, NoAckSentOk, NoAcknowledgementRecipients, AcknowledgementCycleCompleted, 
                HadSurveyCycle, NoSurveySentOK, NoSurveySendErrors, SurveyCycleCompleted, 
                NoRequestedRepsonses, NoResponses, NoCorrectAnswers, NoIncorrectAnswers, NoUnAnswered, NoAnswerableQuestions, OwnerSid, Owner
               FROM CompletedNoficationsDetails {3}) table1 
               WHERE table1.rowNumber BETWEEN {1} AND {2} ORDER BY {0}",
                    orderBy,
                    (pageNumber * pageSize + 1).ToString(), (pageNumber * pageSize + pageSize).ToString(),
                    (ownerSid == "0")?"" : "WHERE OwnerSid = @ownerSid");
                #endregion

                // The same text is used for the count, the page and the outer ORDER BY, so the
                // page rows come back sorted the same way they were numbered.
                using (var sqlCmd = new SqlCommand(selectClause))
                {
                    sqlCmd.CommandType = CommandType.Text;
                    sqlCmd.Connection = sqlCon;
                    // The parameter is added under exactly the condition that put @ownerSid into
                    // the text, so the two conditions must be changed together. A null ownerSid is
                    // sent as an empty string.
                    if (ownerSid != "0")
                    {
                        sqlCmd.Parameters.AddWithValue("@ownerSid", ownerSid ?? string.Empty);
                    }

                    try
                    {
                        using (SqlDataReader reader = sqlCmd.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    // Text columns other than Owner and OwnerSid are cast directly
                                    // and must not be NULL. The three cycle-completed dates map
                                    // NULL to 1900-01-01 and the response counts map NULL to 0.
                                    // NoRequestedResponses is read from the column spelled
                                    // NoRequestedRepsonses, the name used in the SELECT list
                                    // above.
                                    result.Add(new GetRecentNotificationsResult()
                                    {
                                        ListTitle = (string)reader[reader.GetOrdinal("ListTitle")],
                                        WebTitle = (string)reader[reader.GetOrdinal("WebTitle")],
                                        SiteTitle = (string)reader[reader.GetOrdinal("SiteTitle")],
                                        Title = (string)reader[reader.GetOrdinal("Title")],
                                        Name = (string)reader[reader.GetOrdinal("Name")],
                                        Owner = Convert.IsDBNull(reader[reader.GetOrdinal("Owner")]) ? "" : (string)reader[reader.GetOrdinal("Owner")],
                                        OwnerSid = Convert.IsDBNull(reader[reader.GetOrdinal("OwnerSid")]) ? "" : (string)reader[reader.GetOrdinal("OwnerSid")],
                                        Version = (string)reader[reader.GetOrdinal("Version")],
                                        VersionsId = (int)reader[reader.GetOrdinal("VersionsId")],
                                        CreatedOn = (DateTime)reader[reader.GetOrdinal("Created")],
                                        HadNotificationCycle = (bool)reader[reader.GetOrdinal("HadNotificationCycle")],
                                        NoNotifications = (int)reader[reader.GetOrdinal("NoNotifications")],
                                        NoNotifySentOk = (int)reader[reader.GetOrdinal("NoNotifySentOk")],
                                        NoNotifySendErorrs = (int)reader[reader.GetOrdinal("NoNotifySendErorrs")],
                                        NotificationCycleCompleted = (reader[reader.GetOrdinal("NotificationCycleCompleted")].GetType().Name == "DBNull") ? new DateTime(1900, 1, 1) : (DateTime)reader[reader.GetOrdinal("NotificationCycleCompleted")],
                                        HadAcknowledgementCycle = (bool)reader[reader.GetOrdinal("HadAcknowledgementCycle")],
                                        NoAcknowledgements = (int)reader[reader.GetOrdinal("NoAcknowledgements")],
                                        NoAckSendErrors = (int)reader[reader.GetOrdinal("NoAckSendErrors")],
                                        NoAckSentOk = (int)reader[reader.GetOrdinal("NoAckSentOk")],
                                        NoAcknowledgementRecipients = (int)reader[reader.GetOrdinal("NoAcknowledgementRecipients")],
                                        AcknowledgementCycleCompleted = (reader[reader.GetOrdinal("AcknowledgementCycleCompleted")].GetType().Name == "DBNull") ? new DateTime(1900, 1, 1) : (DateTime)reader[reader.GetOrdinal("AcknowledgementCycleCompleted")],
                                        HadSurveyCycle = (bool)reader[reader.GetOrdinal("HadSurveyCycle")],
                                        NoSurveySentOK = (int)reader[reader.GetOrdinal("NoSurveySentOK")],
                                        NoSurveySendErrors = (int)reader[reader.GetOrdinal("NoSurveySendErrors")],
                                        SurveyCycleCompleted = (reader[reader.GetOrdinal("SurveyCycleCompleted")].GetType().Name == "DBNull") ? new DateTime(1900, 1, 1) : (DateTime)reader[reader.GetOrdinal("SurveyCycleCompleted")],
                                        NoRequestedResponses = Convert.IsDBNull(reader[reader.GetOrdinal("NoRequestedRepsonses")]) ? 0 : (int)reader[reader.GetOrdinal("NoRequestedRepsonses")],
                                        NoResponses = Convert.IsDBNull(reader[reader.GetOrdinal("NoResponses")]) ? 0 : (int)reader[reader.GetOrdinal("NoResponses")],
                                        NoCorrectAnswers = Convert.IsDBNull(reader[reader.GetOrdinal("NoCorrectAnswers")]) ? 0 : (int)reader[reader.GetOrdinal("NoCorrectAnswers")],
                                        NoIncorrectAnswers = Convert.IsDBNull(reader[reader.GetOrdinal("NoIncorrectAnswers")]) ? 0 : (int)reader[reader.GetOrdinal("NoIncorrectAnswers")],
                                        NoUnAnswered = Convert.IsDBNull(reader[reader.GetOrdinal("NoUnAnswered")]) ? 0 : (int)reader[reader.GetOrdinal("NoUnAnswered")],
                                        NoAnswerableQuestions = Convert.IsDBNull(reader[reader.GetOrdinal("NoAnswerableQuestions")]) ? 0 : (int)reader[reader.GetOrdinal("NoAnswerableQuestions")],
                                        TotalRows = (int)reader[reader.GetOrdinal("TotalRows")],
                                        TotalDocuments = (int)reader[reader.GetOrdinal("TotalDocuments")]


                                    });
                                }
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        // Any failure while reading, including a direct cast that meets an
                        // unexpected NULL, surfaces as a FaultException naming this method.
                        throw new FaultException("GetRecentNotifications() There was a problem reading from the database: " + e.Message);
                    }
                }
            }

            return result;
        }

        // Get Document Summary for Viewing Notifications
        public List<GetDocumentSummaryResult> GetDocumentSummary(int versionsId)
        {
            // Returns the per-recipient rows for one document version from
            // DocumentNotificationSummary, sorted by Category and then Name; 20 is only the
            // starting capacity.
            var result = new List<GetDocumentSummaryResult>(20);
            var client = new ZenveraForSharePointServiceClient();

            using (var sqlCon = new SqlConnection(client.GetServiceApplicationDatabaseConnectionString()))
            {
                sqlCon.Open();

                #region Query
                // versionsId is an int, so its text holds only digits and perhaps a minus sign; it
                // is written straight into the statement.
                var selectClause = String.Format(
                    "SELECT * FROM DocumentNotificationSummary WHERE VersionsId = {0} " +
                    " ORDER BY Category, Name", versionsId.ToString());
                #endregion

                // A versionsId with no rows gives an empty list, not a fault.
                using (var sqlCmd = new SqlCommand(selectClause))
                {
                    sqlCmd.CommandType = CommandType.Text;
                    sqlCmd.Connection = sqlCon;

                    try
                    {
                        using (SqlDataReader reader = sqlCmd.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    // Sent, Acknowledged and Completed use 1900-01-01 for NULL,
                                    // and Comments and ErrorMessage use an empty string, so
                                    // clients look for those values instead of null.
                                    result.Add(new GetDocumentSummaryResult()
                                    {
                                        Category = (string)reader[reader.GetOrdinal("Category")],
                                        Name = (string)reader[reader.GetOrdinal("Name")],
                                        Acknowledged = reader[reader.GetOrdinal("Acknowledged")].GetType().Name == "DBNull" ? new DateTime(1900, 1, 1) : (DateTime)reader[reader.GetOrdinal("Acknowledged")],
                                        Comments = reader[reader.GetOrdinal("Comments")].GetType().Name == "DBNull" ? string.Empty : (string)reader[reader.GetOrdinal("Comments")],
                                        Sent = reader[reader.GetOrdinal("Sent")].GetType().Name == "DBNull" ? new DateTime(1900, 1, 1) : (DateTime)reader[reader.GetOrdinal("Sent")],
                                        Completed = reader[reader.GetOrdinal("Completed")].GetType().Name == "DBNull" ? new DateTime(1900, 1, 1) : (DateTime)reader[reader.GetOrdinal("Completed")],
                                        ErrorMessage = reader[reader.GetOrdinal("ErrorMessage")].GetType().Name == "DBNull" ? string.Empty : (string)reader[reader.GetOrdinal("ErrorMessage")],
                                    });
                                }
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        throw new FaultException("GetDocumentSummary() There was a problem reading from the database: " + e.Message);
                    }
                }
            }

            return result;
        }
        #endregion

        #region Groups and audiences
        /// <summary>
        /// Returns the groups and audiences marked IsCurrent = 1, with the recipient type turned
        /// into its enum name.
        /// </summary>
        public List<GroupResult> GetGroupsAndAudiences()
        {
            var result = new List<GroupResult>();
            var client = new ZenveraForSharePointServiceClient();

            using (var sqlCon = new SqlConnection(client.GetServiceApplicationDatabaseConnectionString()))
            {
                sqlCon.Open();

                #region Query
                // Rows with IsCurrent other than 1 are never returned, so the IsCurrent value in
                // every result is true.
                var selectClause = @"SELECT * FROM GroupsAndAudiences WHERE IsCurrent = 1";
                #endregion

                using (var sqlCmd = new SqlCommand(selectClause))
                {
                    sqlCmd.CommandType = CommandType.Text;
                    sqlCmd.Connection = sqlCon;

                    try
                    {
                        using (SqlDataReader reader = sqlCmd.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    // Type is stored as a smallint, read as Int16 and converted to
                                    // serviceConsts.RecipientType. A value the enum does not
                                    // define still converts, and its ToString then gives the plain
                                    // number, for example "7".
                                    result.Add(new GroupResult()
                                    {
                                        Name = (string)reader[reader.GetOrdinal("Name")],
                                        SID = (string)reader[reader.GetOrdinal("SID")],
                                        Type = ((serviceConsts.RecipientType)Enum.ToObject(typeof(serviceConsts.RecipientType), (Int16)reader[reader.GetOrdinal("Type")])).ToString(),
                                        Deleted = (bool)reader[reader.GetOrdinal("Deleted")],
                                        MembershipLastResolved = reader[reader.GetOrdinal("MembershipLastResolved")].GetType().Name == "DBNull" ? new DateTime(1900, 1, 1) : (DateTime)reader[reader.GetOrdinal("MembershipLastResolved")],
                                        LastVerified = reader[reader.GetOrdinal("LastVerified")].GetType().Name == "DBNull" ? new DateTime(1900, 1, 1) : (DateTime)reader[reader.GetOrdinal("LastVerified")],
                                        IsCurrent = (bool)reader[reader.GetOrdinal("IsCurrent")],
                                        Created = (DateTime)reader[reader.GetOrdinal("Created")]
                                    });
                                }
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        throw new FaultException("GetGroupsAndAudiences() There was a problem reading from the database: " + e.Message);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Lists the current users that have a membership row for groupSID, together with their
        /// membership dates and their user dates.
        /// </summary>
        public List<GroupMemberResult> GetGroupMembers(string groupSID)
        {
            var result = new List<GroupMemberResult>();
            var client = new ZenveraForSharePointServiceClient();

            using (var sqlCon = new SqlConnection(client.GetServiceApplicationDatabaseConnectionString()))
            {
                sqlCon.Open();

                #region Query
                // GM.Created and U.Created are aliased as UserCreatedForGroup and UserCreated so
                // the two creation dates can be told apart. U.* still brings back its own Created
                // column, which the mapping does not read. Users whose IsCurrent is not 1 are left
                // out, while membership rows marked deleted are kept and flagged in
                // UserDeletedFromGroup.
                var selectClause = @"SELECT GM.UserDeleted as UserDeletedFromGroup, GM.UserDeletedOn AS UserDeletedFromGroupOn, GM.Created AS UserCreatedForGroup, GM.WasGroupMemberUntil, U.Created As UserCreated, U.* FROM GroupMembership GM INNER JOIN Users U on GM.UserSID = U.SID Where U.IsCurrent = 1 AND GM.GroupSID = @groupSID";
                #endregion

                using (var sqlCmd = new SqlCommand(selectClause))
                {
                    sqlCmd.CommandType = CommandType.Text;
                    sqlCmd.Connection = sqlCon;
                    // groupSID goes in as a parameter, not as text; a null value is sent as an
                    // empty string.
                    sqlCmd.Parameters.AddWithValue("@groupSID", groupSID ?? string.Empty);

                    try
                    {
                        using (SqlDataReader reader = sqlCmd.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    result.Add(new GroupMemberResult()
                                    {
                                        UserDeletedFromGroup = (bool)reader[reader.GetOrdinal("UserDeletedFromGroup")],
                                        UserDeletedFromGroupOn = (reader[reader.GetOrdinal("UserDeletedFromGroupOn")].GetType().Name == "DBNull") ? new DateTime(1900, 1, 1) : (DateTime)reader[reader.GetOrdinal("UserDeletedFromGroupOn")],
                                        WasGroupMemberUntil = (reader[reader.GetOrdinal("WasGroupMemberUntil")].GetType().Name == "DBNull") ? new DateTime(1900, 1, 1) : (DateTime)reader[reader.GetOrdinal("WasGroupMemberUntil")],
                                        SID = (string)reader[reader.GetOrdinal("SID")],
                                        Name = (string)reader[reader.GetOrdinal("Name")],
                                        Email = (string)reader[reader.GetOrdinal("Email")],
                                        LoginName = (string)reader[reader.GetOrdinal("LoginName")],
                                        IsDomainGroup = (bool)reader[reader.GetOrdinal("IsDomainGroup")],
                                        LastVerified = (reader[reader.GetOrdinal("LastVerified")].GetType().Name == "DBNull") ? new DateTime(1900, 1, 1) : (DateTime)reader[reader.GetOrdinal("LastVerified")],
                                        UserDeleted = (bool)reader[reader.GetOrdinal("UserDeleted")],
                                        UserDeletedOn = (reader[reader.GetOrdinal("UserDeletedOn")].GetType().Name == "DBNull") ? new DateTime(1900, 1, 1) : (DateTime)reader[reader.GetOrdinal("UserDeletedOn")],
                                        AccountEnabled = (bool)reader[reader.GetOrdinal("AccountEnabled")],
                                        UserCreated = (reader[reader.GetOrdinal("UserCreated")].GetType().Name == "DBNull") ? new DateTime(1900, 1, 1) : (DateTime)reader[reader.GetOrdinal("UserCreated")],
                                        UserCreatedForGroup = (reader[reader.GetOrdinal("UserCreatedForGroup")].GetType().Name == "DBNull") ? new DateTime(1900, 1, 1) : (DateTime)reader[reader.GetOrdinal("UserCreatedForGroup")]
                                    });
                                }
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        throw new FaultException("GetGroupMembers() There was a problem reading from the database: " + e.Message);
                    }
                }
            }

            return result;
        }
        #endregion

        #region Examinations
        // Get Questionnaire Results
        public string GetQuestionnaireResults(int versionsId)
        {
            // Returns the Result text of the rauEnabledSurveys row for versionsId, or an empty
            // string when there is no such row.
            var rtn = string.Empty;

            var client = new ZenveraForSharePointServiceClient();

            using (var sqlCon = new SqlConnection(client.GetServiceApplicationDatabaseConnectionString()))
            {
                sqlCon.Open();

                #region Query
                var selectClause = String.Format(
                    "SELECT * FROM rauEnabledSurveys WHERE VersionsId = {0}", versionsId.ToString());
                #endregion


                // versionsId is an int formatted into the statement, so only digits and a sign can
                // appear there.
                using (var sqlCmd = new SqlCommand(selectClause))
                {
                    sqlCmd.CommandType = CommandType.Text;
                    sqlCmd.Connection = sqlCon;

                    try
                    {
                        using (SqlDataReader reader = sqlCmd.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                // Only the first row is read; if several rows share the
                                // versionsId, the database's row order decides which Result is
                                // returned.
                                reader.Read();
                                rtn = (string)reader[reader.GetOrdinal("Result")];
                            }
                        }

                    }
                    catch (Exception)
                    {

                    }
                }
            }
            return rtn;
        }
        #endregion

        #region Retrieving entry point information
        /// <summary>
        /// Decides whether the current user may work with the reading category of a checked-out
        /// document. The checks run in order: edit permission on the item, the file being checked
        /// out, and the list carrying the owning shadow list property. Only when all three pass is
        /// the shadow list opened with elevated privileges. A failed check leaves the fields at
        /// their defaults, so the result reports "False", empty strings and null ids.
        /// </summary>
        public IsDocumentTargetedAndUserIsOwnerResult IsDocumentTargetedAndUserIsOwner(string itemId, string listId)
        {
            // The request's own web: it is SharePoint's to dispose.
            var web = SPContext.Current.Web;
            {
                // Both arguments are parsed directly. A listId that is not a GUID throws
                // FormatException, and an id with no matching list or item makes these lookups
                // throw before any permission check runs.
                currentList = web.Lists[new Guid(listId)];
                targetItem = currentList.Items.GetItemById(Int32.Parse(itemId));

                // Controls if current user have edit permissions
                if (targetItem.DoesUserHavePermissions(SPBasePermissions.EditListItems))
                {
                    // Controls that the current document is checked out.
                    if (targetItem.File.CheckedOutByUser != null)
                    {
                        // Controls that the current list is Lēgeris enabled
                        if (currentList.RootFolder.Properties.ContainsKey(serviceConsts.RAUProperties.RAU_OwningShadowList.ToString()))
                        {
                            // The property holds "webId;listId" as written by
                            // RegisterLibraryToShadowList: token 0 selects the web to open and
                            // token 1 selects the list inside it.
                            string[] shadowListTokens = ((string)currentList.RootFolder.Properties[serviceConsts.RAUProperties.RAU_OwningShadowList.ToString()]).Split(';');

                            // Elevation lets the code read the shadow list even when the user has
                            // no rights on it. The user's own rights are then checked explicitly
                            // through web.CurrentUser, because web is the request's web obtained
                            // outside the delegate.
                            SPSecurity.RunWithElevatedPrivileges(delegate()
                            {
                                // The site is reopened by ID inside the delegate so that these
                                // objects carry the elevated identity; objects taken from the
                                // request context keep the caller's identity.
                                using (var elevatedSite = new SPSite(web.Site.ID))
                                using (var elevatedWeb = elevatedSite.OpenWeb(new Guid(shadowListTokens[0])))
                                {
                                    var shadowList = elevatedWeb.Lists[new Guid(shadowListTokens[1])];
                                    ZenveraForSharePointServiceClient client = new ZenveraForSharePointServiceClient();
                                    shadowListLocationId = client.GetLocationId(new Location(shadowList));
                                    // Finds the shadow list item that targets this document. A
                                    // null result means no reading category applies: Result stays
                                    // "False", but shadowListLocationId has already been set.
                                    var queryResult = LocateReadingCategory.IsDocumentTargeted(shadowList, targetItem, ref m_targetReadingCategoryColumnStates, ref m_targetInheritedColumnValues);

                                    if (null != queryResult)
                                    {
                                        shadowListItemUniqueId = queryResult.UniqueId.ToString();

                                        // The reading category value is a multi-column value; the
                                        // survey slot read below comes from it.
                                        var currentLocation = queryResult["rau_x0020_Reading_x0020_Category"] as SPFieldMultiColumnValue;

                                        // Controls if current user can view or edit the shadow list
                                        var isSiteOwner = shadowList.DoesUserHavePermissions(web.CurrentUser, SPBasePermissions.ViewListItems);
                                        // Either ViewListItems or EditListItems on the shadow list
                                        // is enough to make Result "True", but only EditListItems
                                        // makes CanEditReadingCategory "True".
                                        var isFullControlUser = shadowList.DoesUserHavePermissions(web.CurrentUser, SPBasePermissions.EditListItems);

                                        if (isSiteOwner || isFullControlUser)
                                        {
                                            _result = "True";
                                        }

                                        editReadingCategory = isFullControlUser.ToString();
                                        readingCategory = queryResult.ContentType.Name;

                                        var requiresSurveyValue = (string)currentLocation[29]; // SurveysCount Column
                                        int outValue;
                                        // Only a positive integer sets RequiresSurvey to "True".
                                        // "2" gives "True", "0" gives "False", and empty or
                                        // non-numeric text leaves the default "False".
                                        if (!string.IsNullOrEmpty(requiresSurveyValue) && int.TryParse(requiresSurveyValue, out outValue))
                                        {
                                            requiresSurvey = (outValue > 0).ToString();
                                        }

                                        // An edit URL is produced only when the matched item uses
                                        // the "Document reading category" content type; items of
                                        // any other content type leave EditUrl empty.
                                        if (queryResult["ContentTypeId"].Equals(shadowList.ContentTypes["Document reading category"].Id))
                                        {
                                            // Builds the edit form URL of the matched item with
                                            // its ID and content type id, in the form
                                            // DefaultEditFormUrl + "?ID=12&ContentTypeId=" + the
                                            // id.
                                            editUrl = string.Concat(queryResult.ParentList.DefaultEditFormUrl, "?ID=", queryResult.ID.ToString(), "&ContentTypeId=", queryResult.ContentTypeId.ToString());
                                        }
                                    }
                                }
                            });
                        }
                    }
                }
            }

            return new IsDocumentTargetedAndUserIsOwnerResult()
            {
                Result = _result,
                CanEditReadingCategory = editReadingCategory,
                ReadingCategoryType = readingCategory,
                EditUrl = editUrl,
                RequiresSurvey = requiresSurvey,
                ShadowListLocationId = shadowListLocationId,
                ShadowListItemUniqueId = shadowListItemUniqueId
            };
        }

        /// <summary>
        /// Asks the service client whether the current user, identified by SID, has notifications,
        /// and returns the answer as "True" or "False".
        /// </summary>
        public UserHasNotificationsResult UserHasNotifications(string data)
        {
            var client = new ZenveraForSharePointServiceClient();
            var hasNotifications = client.UserHasNotifications(SPContext.Current.Web.CurrentUser.Sid);
            return new UserHasNotificationsResult() { UserHasNotifications = hasNotifications.ToString() };
        }

        /// <summary>
        /// Does the same lookup as IsDocumentTargetedAndUserIsOwner, but it does not require the
        /// file to be checked out, and it returns a display form URL for any matched category,
        /// whatever its content type.
        /// </summary>
        public IsDocumentTargetedResult IsDocumentTargeted(string itemId, string listId)
        {
            // The request's own web: it is SharePoint's to dispose.
            var web = SPContext.Current.Web;
            {
                currentList = web.Lists[new Guid(listId)];
                targetItem = currentList.Items.GetItemById(Int32.Parse(itemId));

                // Controls if current user have edit permissions
                if (targetItem.DoesUserHavePermissions(SPBasePermissions.EditListItems))
                {
                    // Controls that the current list is Lēgeris enabled
                    if (currentList.RootFolder.Properties.ContainsKey(serviceConsts.RAUProperties.RAU_OwningShadowList.ToString()))
                    {
                        // The same "webId;listId" format that IsDocumentTargetedAndUserIsOwner
                        // splits.
                        string[] shadowListTokens = ((string)currentList.RootFolder.Properties[serviceConsts.RAUProperties.RAU_OwningShadowList.ToString()]).Split(';');

                        // Runs elevated for the same reason as in
                        // IsDocumentTargetedAndUserIsOwner; the user's rights are tested
                        // explicitly with web.CurrentUser.
                        SPSecurity.RunWithElevatedPrivileges(delegate()
                        {
                            using (var elevatedSite = new SPSite(web.Site.ID))
                            using (var elevatedWeb = elevatedSite.OpenWeb(new Guid(shadowListTokens[0])))
                            {
                                var shadowList = elevatedWeb.Lists[new Guid(shadowListTokens[1])];
                                ZenveraForSharePointServiceClient client = new ZenveraForSharePointServiceClient();
                                shadowListLocationId = client.GetLocationId(new Location(shadowList));
                                var queryResult = LocateReadingCategory.IsDocumentTargeted(shadowList, targetItem, ref m_targetReadingCategoryColumnStates, ref m_targetInheritedColumnValues);

                                // When no category targets the document, only shadowListLocationId
                                // is filled and the other values keep their defaults.
                                if (null != queryResult)
                                {
                                    shadowListItemUniqueId = queryResult.UniqueId.ToString();

                                    var currentLocation = queryResult["rau_x0020_Reading_x0020_Category"] as SPFieldMultiColumnValue;

                                    // Controls if current user can view or edit the shadow list
                                    var isSiteOwner = shadowList.DoesUserHavePermissions(web.CurrentUser, SPBasePermissions.ViewListItems);
                                    var isFullControlUser = shadowList.DoesUserHavePermissions(web.CurrentUser, SPBasePermissions.EditListItems);

                                    if (isSiteOwner || isFullControlUser)
                                    {
                                        _result = "True";
                                    }

                                    editReadingCategory = isFullControlUser.ToString();
                                    readingCategory = queryResult.ContentType.Name;

                                    var requiresSurveyValue = (string)currentLocation[29]; // SurveysCount Column
                                    int outValue;
                                    if (!string.IsNullOrEmpty(requiresSurveyValue) && int.TryParse(requiresSurveyValue, out outValue))
                                    {
                                        requiresSurvey = (outValue > 0).ToString();
                                    }
                                    // EditUrl is set for every matched item and points at the
                                    // display form, unlike the owner variant, which links to the
                                    // edit form and only for document categories.
                                    editUrl = string.Concat(queryResult.ParentList.DefaultDisplayFormUrl, "?ID=", queryResult.ID.ToString(), "&ContentTypeId=", queryResult.ContentTypeId.ToString());
                                }
                            }
                        });
                    }
                }
            }

            return new IsDocumentTargetedResult()
            {
                Result = _result,
                CanEditReadingCategory = editReadingCategory,
                ReadingCategoryType = readingCategory,
                EditUrl = editUrl,
                RequiresSurvey = requiresSurvey,
                ShadowListLocationId = shadowListLocationId,
                ShadowListItemUniqueId = shadowListItemUniqueId,
            };
        }
        #endregion

        /// <summary>
        /// Returns one page of active notifications, sorted by DueOn and then Category. pageNumber
        /// counts from zero, and the sort order is fixed, so no sort text from the caller ever
        /// reaches the SQL.
        /// </summary>
        public List<GetActiveNotificationsResult> GetActiveNotifications(int pageNumber, int pageSize, string ownerSid, string documentUniqueId)
        {
            // pageSize is only the starting capacity; a negative value throws here before the
            // query runs.
            var result = new List<GetActiveNotificationsResult>(pageSize);
            var client = new ZenveraForSharePointServiceClient();

            using (var sqlCon = new SqlConnection(client.GetServiceApplicationDatabaseConnectionString()))
            {
                sqlCon.Open();

                #region Query
                // Filter precedence: a real ownerSid wins and documentUniqueId is then ignored.
                // Only when ownerSid is "0" does a documentUniqueId other than "0" filter on DId,
                // and when both are "0" every row is included. For pageNumber 0 and pageSize 25,
                // rows 1 to 25 come back. TotalDocuments counts all active notification rows, not
                // only the filtered ones.
                var selectClause = String.Format(
                    @"DECLARE @Docs AS INT SET @Docs = (SELECT COUNT(*) as TotalDocuments FROM ActiveDocumentNotifications) 
                    SELECT * FROM 
                    ( SELECT row_number() OVER ( ORDER BY {0}) AS rowNumber, 
                COUNT(*) Over() as TotalRows,
               @Docs as TotalDocuments,
               Title, Published, DueOn, Version, Category, Owner, OwnerSID, 
                WebTitle, ListTitle, Recipients, SentSuccessfully, ErroredOnSend, OutstandingNotificationCycles, 
                 ReminderCyclesDue, ReminderCyclesSent, CompletionDueOn 
               FROM ActiveDocumentNotifications {3}) table1 
               WHERE table1.rowNumber BETWEEN {1} AND {2} ORDER BY {0}",
                    "DueOn ASC, Category ASC",
                    (pageNumber * pageSize + 1).ToString(), 
                    (pageNumber * pageSize + pageSize).ToString(),
                    (ownerSid == "0") ? (documentUniqueId == "0" ? "" : "WHERE DId = @documentUniqueId") : "WHERE OwnerSid = @ownerSid");

                #endregion

                using (var sqlCmd = new SqlCommand(selectClause))
                {
                    sqlCmd.CommandType = CommandType.Text;
                    sqlCmd.Connection = sqlCon;
                    // Follows the same branches as the ternary above, so each parameter exists
                    // only when its placeholder is in the text.
                    if (ownerSid != "0")
                    {
                        sqlCmd.Parameters.AddWithValue("@ownerSid", ownerSid ?? string.Empty);
                    }
                    else if (documentUniqueId != "0")
                    {
                        sqlCmd.Parameters.AddWithValue("@documentUniqueId", documentUniqueId ?? string.Empty);
                    }

                    try
                    {
                        using (SqlDataReader reader = sqlCmd.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    // Category is a smallint read as Int16. CompletionDueOn uses
                                    // the same 1900-01-01 placeholder date when NULL, while
                                    // Published, DueOn and the count columns must not be NULL.
                                    result.Add(new GetActiveNotificationsResult()
                                    {
                                        Title = (string)reader[reader.GetOrdinal("Title")],
                                        Published = (DateTime)reader[reader.GetOrdinal("Published")],
                                        DueOn = (DateTime)reader[reader.GetOrdinal("DueOn")],
                                        Version = (string)reader[reader.GetOrdinal("Version")],
                                        Category = (Int16)reader[reader.GetOrdinal("Category")],
                                        Owner = Convert.IsDBNull(reader[reader.GetOrdinal("Owner")]) ? "" : (string)reader[reader.GetOrdinal("Owner")],
                                        OwnerSid = Convert.IsDBNull(reader[reader.GetOrdinal("OwnerSid")]) ? "" : (string)reader[reader.GetOrdinal("OwnerSid")],
                                        WebTitle = (string)reader[reader.GetOrdinal("WebTitle")],
                                        ListTitle = (string)reader[reader.GetOrdinal("ListTitle")],
                                        Recipients = (int)reader[reader.GetOrdinal("Recipients")],
                                        SentSuccessfully = (int)reader[reader.GetOrdinal("SentSuccessfully")],
                                        ErroredOnSend = (int)reader[reader.GetOrdinal("ErroredOnSend")],
                                        OutstandingNotificationCycles = (int)reader[reader.GetOrdinal("OutstandingNotificationCycles")],
                                        ReminderCyclesDue = (int)reader[reader.GetOrdinal("ReminderCyclesDue")],
                                        ReminderCyclesSent = (int)reader[reader.GetOrdinal("ReminderCyclesSent")],
                                        CompletionDueOn = Convert.IsDBNull(reader[reader.GetOrdinal("CompletionDueOn")]) ? DateTime.Parse("1900/01/01") : (DateTime)reader[reader.GetOrdinal("CompletionDueOn")],
                                        TotalRows = (int)reader[reader.GetOrdinal("TotalRows")],
                                        TotalDocuments = (int)reader[reader.GetOrdinal("TotalDocuments")],
                                    });
                                }
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        throw new FaultException("GetActiveNotifications() There was a problem reading from the database: " + e.Message);
                    }
                }
            }

            return result;
        }

        #region PID

        /// <summary>
        /// Passphrase used by both Encrypt and Decrypt. Every stored PID string is decrypted with
        /// it, so a different passphrase would leave existing records unreadable.
        /// </summary>
        private static string key = "<licence-key-placeholder>";
        /// <summary>
        /// Initialisation vector for both directions; encryption and decryption must use the same
        /// bytes for a PID string to round-trip.
        /// </summary>
        private static byte[] lbtVector = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };

        /// <summary>
        /// Reverses Encrypt. It Base64-decodes the input, takes the MD5 hash of the passphrase as
        /// the TripleDES key, and decrypts with the provider's default CBC mode and PKCS7 padding.
        /// Input that is not Base64 throws FormatException, and a wrong key or broken data usually
        /// throws CryptographicException to the caller.
        /// </summary>
        private static string Decrypt(string sQueryString, string key)
        {
            using (var tripleDes = new TripleDESCryptoServiceProvider())
            using (var md5 = new MD5CryptoServiceProvider())
            {
                try
                {
                    byte[] buffer = Convert.FromBase64String(sQueryString);
                    // MD5 gives 16 bytes, which TripleDES accepts as a two-part key.
                    tripleDes.Key = md5.ComputeHash(Encoding.Default.GetBytes(key));
                    tripleDes.IV = lbtVector;
                    // The plaintext is decoded with the system's default code page, so it must
                    // match how the PID text was encoded when it was made.
                    return Encoding.Default.GetString(tripleDes.CreateDecryptor().TransformFinalBlock(buffer, 0, buffer.Length));
                }
                finally
                {
                    // Clear runs in finally, so the key material held by both providers is
                    // released even when decryption throws.
                    tripleDes.Clear();
                    md5.Clear();
                }
            }
        }

        /// <summary>
        /// Inverse of Decrypt, with the same key derivation and IV. The plaintext is encoded as
        /// ASCII, so any character outside ASCII turns into '?' and does not survive a round trip.
        /// </summary>
        private string Encrypt(string sInputVal, string key)
        {
            using (var tripleDes = new TripleDESCryptoServiceProvider())
            using (var md5 = new MD5CryptoServiceProvider())
            {
                try
                {
                    // Output is Base64, so the result can be stored and passed as plain text.
                    byte[] buffer = Encoding.ASCII.GetBytes(sInputVal);
                    tripleDes.Key = md5.ComputeHash(Encoding.Default.GetBytes(key));
                    tripleDes.IV = lbtVector;
                    return Convert.ToBase64String(tripleDes.CreateEncryptor().TransformFinalBlock(buffer, 0, buffer.Length));
                }
                finally
                {
                    tripleDes.Clear();
                    md5.Clear();
                }
            }
        }

        /// <summary>
        /// Public entry point; the work is done in the static GetPIDServiceDataInternal so that
        /// PIdOptionsCheck can use it without an instance.
        /// </summary>
        public PIDServiceDataResult GetPIDServiceData()
        {
           return GetPIDServiceDataInternal(isDebug);
        }

        /// <summary>
        /// Builds the farm's licence summary. It needs the farm service and its "lsaPIDData" child,
        /// decrypts the stored PID into an sprd object and checks that its pg matches the stored
        /// PIDGuid. It then adds in each additional-user and options licence and ends with four
        /// count queries against the service database. An early failure returns LicenceIsValid
        /// false with an error code, except a missing farm service, which returns no code.
        /// </summary>
        internal static PIDServiceDataResult GetPIDServiceDataInternal(bool isDebug)
        {
            // The service object is looked up from the local farm on every call; the result is not
            // cached.
            ZenveraService service = SPFarm.Local.Services.GetValue<ZenveraService>();
            if (service == null)
            {
                return (new PIDServiceDataResult()
                {
                    LicenceIsValid = false
                });
            }

            PIDData pidData = service.GetChild<PIDData>("lsaPIDData");
            // Both values empty reports NoPIDDataPresent; the next two checks then tell which
            // single value is missing.
            if (pidData == null || (string.IsNullOrEmpty(pidData.PIDGuid) && string.IsNullOrEmpty(pidData.PID)))
            {
                return (new PIDServiceDataResult()
                {
                    LicenceIsValid = false,
                    LicenceErrorCode = LicenceErrorCodes.NoPIDDataPresent
                });
            }

            if (string.IsNullOrEmpty(pidData.PIDGuid))
            {
                return (new PIDServiceDataResult()
                {
                    LicenceIsValid = false,
                    LicenceErrorCode = LicenceErrorCodes.PIDGuidMissing
                });
            }
            if (string.IsNullOrEmpty(pidData.PID))
            {
                return (new PIDServiceDataResult()
                {
                    LicenceIsValid = false,
                    LicenceErrorCode = LicenceErrorCodes.PIDMissing
                });
            }

            AdditonalUsersLicenceKeys additonalUsersLicences = service.GetChild<AdditonalUsersLicenceKeys>("lsaUserLicensesKeys");
            OptionsLicenceKeys optionsLicences = service.GetChild<OptionsLicenceKeys>("lsaOptionsLicensesKeys");

            // A stored PID that does not decrypt or deserialize throws here instead of returning
            // an error code.
            string pidd = Decrypt(pidData.PID, key);

            XmlSerializer pid_deserializer = new XmlSerializer(typeof(sprd));
            StringReader pid_reader = new StringReader(pidd);
            // The decrypted text is expected to be a single sprd element; its short attribute
            // names are read below as they stand.
            sprd serverPIDData = (sprd)pid_deserializer.Deserialize(pid_reader);

            // The comparison ignores case, so a GUID stored in upper case still matches the same
            // GUID in lower case.
            if (!pidData.PIDGuid.Equals(serverPIDData.pg, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return (new PIDServiceDataResult()
                {
                    LicenceIsValid = false,
                    LicenceErrorCode = LicenceErrorCodes.PIDGuidMissmatch
                });
            }

            // PID is vaild
            int users = int.Parse(serverPIDData.au) + int.Parse(serverPIDData.iu);

            // By this point the licensed user count is au plus iu: for example 50 additional and
            // 100 inclusive give 150 before the add-on licences below are counted. The expiry is
            // read with the exact pattern yyyyMMddTHHmmssZ in the invariant culture, so text in
            // any other shape throws FormatException.
            DateTime expires = DateTime.ParseExact(serverPIDData.ed, "yyyyMMddTHHmmssZ", System.Globalization.CultureInfo.InvariantCulture);
            // TimeSpan.Days rounds toward zero. An expiry 36 hours ago gives -1, so Expired is
            // true and ExpiredByDays is 1. An expiry 12 hours ago gives 0 and is not yet expired.
            // One 30 days ahead gives ExpiredByDays of -30.
            TimeSpan difference = expires - DateTime.Now;

            // isFreeForeverVersion is true whenever ol is anything other than "*"; the "*" value
            // is also what turns on the farm checks in the Set methods.
            PIDServiceDataResult result = new PIDServiceDataResult()
            {
                LicenceIsValid = true,
                PricePlan = serverPIDData.pp,
                LicenceeEmail = serverPIDData.le,
                InitialLicenceDate = serverPIDData.ss,
                LastRenewed = serverPIDData.sd,
                Expires = serverPIDData.ed,
                PIDGuid = serverPIDData.pg,
                FarmID = SPFarm.Local.Id.ToString(),
                o1 = serverPIDData.ol,
                PID = pidData.PID,
                OrganisationSizeName = serverPIDData.on,
                isDEBUG = isDebug,
                PlanInclusiveUsers = int.Parse(serverPIDData.iu),
                AddtionalUsers = int.Parse(serverPIDData.au),
                isFreeForeverVersion = serverPIDData.ol != "*",
                Expired = difference.Days < 0,
                ExpiredByDays = difference.Days * -1
            };

            // A farm that never added user licences has no key list, so additionalUsersLicenses
            // stays null in the result.
            if (additonalUsersLicences != null)
            {
                var uls = new List<PIDServiceDataResult>();

                // Each key names a PIDData child of the farm service that holds one
                // additional-user licence; the child is decrypted and read the same way as the
                // base PID.
                foreach (string userKey in additonalUsersLicences.UserLicensesKeys)
                {
                    PIDData usersData = service.GetChild<PIDData>(userKey);
                    string usersPidd = Decrypt(usersData.PID, key);
                    XmlSerializer usersPidDeser = new XmlSerializer(typeof(sprd));
                    StringReader usersPidString = new StringReader(usersPidd);
                    sprd usersPidData = (sprd)usersPidDeser.Deserialize(usersPidString);

                    // au is parsed as an int, so a non-numeric value throws FormatException and
                    // stops the whole summary.
                    int userCount = int.Parse(usersPidData.au);
                    expires = DateTime.ParseExact(usersPidData.ed, "yyyyMMddTHHmmssZ", System.Globalization.CultureInfo.InvariantCulture);
                    difference = expires - DateTime.Now;
                    // An expired add-on marks the whole result as expired. ExpiredByDays keeps the
                    // largest overdue count: if the base licence has 30 days left (-30) and this
                    // one is 10 days over, the result reports 10.
                    if (difference.Days < 0)
                    {
                        // some other license has expired so set our result to indicate something has expired
                        result.Expired = true;
                        if (result.ExpiredByDays < (difference.Days * -1))
                        {
                            result.ExpiredByDays = difference.Days * -1;
                        }
                    }

                    uls.Add(new PIDServiceDataResult()
                    {
                        LicenceIsValid = true,
                        PricePlan = usersPidData.pp,
                        LicenceeEmail = usersPidData.le,
                        InitialLicenceDate = usersPidData.ss,
                        LastRenewed = usersPidData.sd,
                        Expires = usersPidData.ed,
                        PIDGuid = usersPidData.pg,
                        FarmID = SPFarm.Local.Id.ToString(),
                        o1 = usersPidData.ol,
                        PID = usersData.PID,
                        OrganisationSizeName = usersPidData.on,
                        isDEBUG = isDebug,
                        AddtionalUsers = userCount,
                        UsersId = usersPidData.ui,
                        Expired = difference.Days < 0,
                        ExpiredByDays = difference.Days * -1
                    });
                    // Each additional-user licence adds its au to the running total, whether or
                    // not it has expired.
                    users = users + userCount;
                }
                // The per-licence entries are returned as an array alongside the totals.
                result.additionalUsersLicenses = uls.ToArray();
            }

            // Set after the loop so it includes the add-on counts; the options licences below do
            // not change it.
            result.TotalLicensedUsers = users;

            // A farm with no options key list leaves optionsLicenses null, and PIdOptionsCheck
            // then returns false.
            if (optionsLicences != null)
            {
                var uls = new List<PIDServiceDataResult>();

                foreach (string optionsKey in optionsLicences.OptionsLicencesKeys)
                {
                    PIDData optionsData = service.GetChild<PIDData>(optionsKey);
                    string optionsPidd = Decrypt(optionsData.PID, key);
                    XmlSerializer optionsPidDeser = new XmlSerializer(typeof(sprd));
                    StringReader optionsPidString = new StringReader(optionsPidd);
                    sprd optionsPidData = (sprd)optionsPidDeser.Deserialize(optionsPidString);

                    // Decrypting and expiry handling are the same as for user licences. Here au is
                    // the option number, carried in AddtionalUsers, that PIdOptionsCheck compares
                    // against.
                    int optionCount = int.Parse(optionsPidData.au);
                    expires = DateTime.ParseExact(optionsPidData.ed, "yyyyMMddTHHmmssZ", System.Globalization.CultureInfo.InvariantCulture);
                    difference = expires - DateTime.Now;
                    if (difference.Days < 0)
                    {
                        // some other license has expired so set our result to indicate something has expired
                        result.Expired = true;
                        if (result.ExpiredByDays < (difference.Days * -1))
                        {
                            result.ExpiredByDays = difference.Days * -1;
                        }
                    }

                    uls.Add(new PIDServiceDataResult()
                    {
                        LicenceIsValid = true,
                        PricePlan = optionsPidData.pp,
                        LicenceeEmail = optionsPidData.le,
                        InitialLicenceDate = optionsPidData.ss,
                        LastRenewed = optionsPidData.sd,
                        Expires = optionsPidData.ed,
                        PIDGuid = optionsPidData.pg,
                        FarmID = SPFarm.Local.Id.ToString(),
                        o1 = optionsPidData.ol,
                        PID = optionsData.PID,
                        OrganisationSizeName = optionsPidData.on,
                        isDEBUG = isDebug,
                        AddtionalUsers = optionCount,
                        UsersId = optionsPidData.ui,
                        Expired = difference.Days < 0,
                        ExpiredByDays = difference.Days * -1
                    });
                }
                result.optionsLicenses = uls.ToArray();
            }

            // Calculate statistics
            var client = new ZenveraForSharePointServiceClient();
            var connectionString = client.GetServiceApplicationDatabaseConnectionString();
           
            // All four counts share one connection. A failure in any of them becomes a
            // FaultException that quotes the failing statement, and the counts already set are
            // lost with it.
            using (var sqlCon = new SqlConnection(connectionString))
            {
                sqlCon.Open();

                // Documents whose Deleted column is NULL count as live.
                var selectClause1 = "SELECT COUNT(*) FROM Documents Where Deleted is Null";

                using (var sqlCmd = new SqlCommand(selectClause1))
                {
                    sqlCmd.CommandType = CommandType.Text;
                    sqlCmd.Connection = sqlCon;

                    try
                    {
                        // ExecuteScalar returns the single COUNT value, which is cast straight to
                        // int.
                        result.TotalSystemDocuments = (int)sqlCmd.ExecuteScalar();

                    }
                    catch (Exception e)
                    {
                        throw new FaultException(string.Format("GetPIDServiceData({0}) there was a problem reading from the database: {1}", selectClause1, e.Message));
                    }
                }

                // TotalQuestionnaires counts distinct documents that have an EmailTemplates row
                // with Category 5.
                var selectClause2 = "SELECT COUNT(DISTINCT (E.DocumentId))FROM EmailTemplates E WHERE Category = 5";

                using (var sqlCmd = new SqlCommand(selectClause2))
                {
                    sqlCmd.CommandType = CommandType.Text;
                    sqlCmd.Connection = sqlCon;

                    try
                    {
                        result.TotalQuestionnaires = (int)sqlCmd.ExecuteScalar();

                    }
                    catch (Exception e)
                    {
                        throw new FaultException(string.Format("GetPIDServiceData({0}) there was a problem reading from the database: {1}", selectClause2, e.Message));
                    }
                }

                // TotalAcknowledgements counts distinct documents that have a Category 0 template
                // with Final = 0.
                var selectClause3 = "SELECT COUNT(DISTINCT (E.DocumentId))FROM EmailTemplates E WHERE Category = 0 And Final = 0";

                using (var sqlCmd = new SqlCommand(selectClause3))
                {
                    sqlCmd.CommandType = CommandType.Text;
                    sqlCmd.Connection = sqlCon;

                    try
                    {
                        result.TotalAcknowledgements = (int)sqlCmd.ExecuteScalar();

                    }
                    catch (Exception e)
                    {
                        throw new FaultException(string.Format("GetPIDServiceData({0}) there was a problem reading from the database: {1}", selectClause3, e.Message));
                    }
                }

                // Query the total system users count
                var selectClause4 = "SELECT COUNT (*) FROM Users Where IsCurrent = 1 AND UserDeleted = 0 and AccountEnabled = 1";

                using (var sqlCmd = new SqlCommand(selectClause4))
                {
                    sqlCmd.CommandType = CommandType.Text;
                    sqlCmd.Connection = sqlCon;

                    try
                    {
                        // Only users that are current, not deleted and enabled are counted.
                        result.TotalSystemUsers = (int)sqlCmd.ExecuteScalar();

                    }
                    catch (Exception e)
                    {
                        throw new FaultException(string.Format("GetPIDServiceData({0}) there was a problem reading from the database: {1}", selectClause4, e.Message));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Forwards to SetPIDServiceDataInternal with the stored user count left at 0.
        /// </summary>
        public PIDServiceDataResult SetPIDServiceData(string PIDGuid, string PID)
        {
            return SetPIDServiceDataInternal(PIDGuid, PID, isDebug);
        }

        /// <summary>
        /// Installs or replaces the base PID. The supplied PID must decrypt to a single
        /// self-closing sprd element whose pg equals PIDGuid, and a "*" licence must name this farm
        /// in fg. When a record already exists, its pg must equal the new one exactly. If the old
        /// licence was "*", the new expiry must also be later and au must be unchanged. Only then
        /// are PIDGuid, PID and users written and Update called.
        /// </summary>
        internal static PIDServiceDataResult SetPIDServiceDataInternal(string PIDGuid, string PID, bool isDebug, int users = 0)
        {
            using (SPWeb web = SPContext.Current.Web)
            {
                bool newRecord = false;
                ZenveraService service = SPFarm.Local.Services.GetValue<ZenveraService>();
                if (service == null)
                {
                    return (new PIDServiceDataResult()
                    {
                        LicenceIsValid = false
                    });
                }

                // A missing record means a first install: a new child is created, but it is not
                // saved until Update below, and the renewal checks are skipped.
                PIDData pidData = service.GetChild<PIDData>("lsaPIDData");
                if (pidData == null)
                {
                    newRecord = true;
                    pidData = new PIDData(service, "lsaPIDData");
                }

                // A PID that is not valid Base64 or fails to decrypt throws from Decrypt here and
                // does not reach the PIDDecryptionError return.
                string pidd = Decrypt(PID, key);
                // Text that does not start with "<sprd " and end with "/>" is never deserialized
                // and ends in PIDDecryptionError.
                if (pidd.StartsWith("<sprd ") && pidd.EndsWith("/>"))
                {
                    XmlSerializer pidDeserializer = new XmlSerializer(typeof(sprd));
                    StringReader pid_reader = new StringReader(pidd);
                    sprd newSprdPid = (sprd)pidDeserializer.Deserialize(pid_reader);

                    // For a "*" licence the fg value must equal this farm's id, compared without
                    // regard to case; other licences are not tied to a farm at this point.
                    if (newSprdPid.ol == "*")
                    {
                        Guid farmId = SPFarm.Local.Id;
                        if (!farmId.ToString().Equals(newSprdPid.fg, System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            return (new PIDServiceDataResult()
                            {
                                LicenceIsValid = false,
                                LicenceErrorCode = LicenceErrorCodes.NotForThisFarm
                            });
                        }
                    }

                    // The caller's PIDGuid must match the pg inside the PID, compared without
                    // regard to case; otherwise PIDGuidMissmatch is returned.
                    if (PIDGuid.Equals(newSprdPid.pg, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Renewal path: the stored PID is decrypted again so the new licence can
                        // be compared with it.
                        if (!newRecord)
                        {
                            // have to check more stuff if this is an upgrade
                            StringReader pidReader = new StringReader(Decrypt(pidData.PID, key));
                            sprd previousSprdPid = (sprd)pidDeserializer.Deserialize(pidReader);

                            // Unlike the check above, this comparison is case-sensitive, so the
                            // stored pg and the new pg must match exactly.
                            if (newSprdPid.pg != previousSprdPid.pg)
                            {
                                return (new PIDServiceDataResult()
                                {
                                    LicenceIsValid = false,
                                    LicenceErrorCode = LicenceErrorCodes.PIDGuidMissmatch2
                                });
                            }

                            // The date and user checks apply only when the installed licence is
                            // "*"; replacing any other licence skips them.
                            if (previousSprdPid.ol == "*")
                            {
                                // DateTime.Compare(new expiry, old expiry): 0 means the same
                                // licence again (AlreadyInstalled), a negative result means an
                                // earlier expiry (Expired), and only a later expiry goes on.
                                var dateResult = DateTime.Compare(
                                    DateTime.ParseExact(newSprdPid.ed, "yyyyMMddTHHmmssZ", System.Globalization.CultureInfo.InvariantCulture),
                                    DateTime.ParseExact(previousSprdPid.ed, "yyyyMMddTHHmmssZ", System.Globalization.CultureInfo.InvariantCulture));

                                if (dateResult == 0)
                                {
                                    return (new PIDServiceDataResult()
                                    {
                                        LicenceIsValid = false,
                                        LicenceErrorCode = LicenceErrorCodes.AlreadyInstalled
                                    });
                                }
                                else if (dateResult < 0)
                                {
                                    return (new PIDServiceDataResult()
                                    {
                                        LicenceIsValid = false,
                                        LicenceErrorCode = LicenceErrorCodes.Expired
                                    });
                                }

                                // au is compared as text, so "10" and "010" count as different.
                                if (newSprdPid.au != previousSprdPid.au) // someone has fiddled with it -- something isnt right!
                                {
                                    return (new PIDServiceDataResult()
                                    {
                                        LicenceIsValid = false,
                                        LicenceErrorCode = LicenceErrorCodes.PIDUsersMissmatch
                                    });
                                }
                            }
                        }

                        web.AllowUnsafeUpdates = true;
                        pidData.PIDGuid = PIDGuid;  // Sets the child property PIDGuid in lsaPIDData
                        pidData.PID = PID;
                        // users comes from the caller and defaults to 0; it is not taken from the
                        // PID's au.
                        pidData.Users = users;

                        // Update saves the child record to the farm configuration; nothing is
                        // stored before this point.
                        pidData.Update();
                        web.AllowUnsafeUpdates = false;

                        // InitialLicenceDate falls back to sd when ss is empty. Unlike
                        // GetPIDServiceData, this result carries no counts or expiry status.
                        return (new PIDServiceDataResult()
                        {
                            LicenceIsValid = true,
                            PricePlan = newSprdPid.pp,
                            LicenceeEmail = newSprdPid.le,
                            InitialLicenceDate = (string.IsNullOrEmpty(newSprdPid.ss) ? newSprdPid.sd : newSprdPid.ss),
                            Expires = newSprdPid.ed,
                            PIDGuid = newSprdPid.pg,
                            o1 = newSprdPid.ol,
                            PID = PID,
                            FarmID = SPFarm.Local.Id.ToString(),
                            OrganisationSizeName = newSprdPid.on,
                            isDEBUG = isDebug,
                            isFreeForeverVersion = newSprdPid.ol != "*"
                        });
                    }
                    else
                    {
                        return (new PIDServiceDataResult()
                        {
                            LicenceIsValid = false,
                            LicenceErrorCode = LicenceErrorCodes.PIDGuidMissmatch
                        });
                    }
                }

                // Reached only when the decrypted text failed the shape test above.
                return (new PIDServiceDataResult()
                {
                    LicenceIsValid = false,
                    LicenceErrorCode = LicenceErrorCodes.PIDDecryptionError
                });
            }
        }

        /// <summary>
        /// Adds or renews an additional-user licence. It needs an installed base PID whose ol is
        /// "*", and the new PID must pass the same shape, pg and farm checks as the base. Each
        /// licence is stored as a PIDData child named by the PID's ui value, and that name is kept
        /// in the "lsaUserLicensesKeys" list that GetPIDServiceDataInternal walks.
        /// </summary>
        internal static PIDServiceDataResult SetAdditionalUsersServiceDataInternal(string PIDGuid, string PID, bool isDebug, int users = 0)
        {
            using (SPWeb web = SPContext.Current.Web)
            {
                ZenveraService service = SPFarm.Local.Services.GetValue<ZenveraService>();
                if (service == null)
                {
                    return (new PIDServiceDataResult()
                    {
                        LicenceIsValid = false
                    });
                }

                // check we have a PIDGuid in our farm
                PIDData pidData = service.GetChild<PIDData>("lsaPIDData");
                // User licences can only be added on top of an installed base licence.
                if (pidData == null)
                {
                    return (new PIDServiceDataResult()
                    {
                        LicenceIsValid = false,
                        LicenceErrorCode = LicenceErrorCodes.NoPIDDataPresent
                    });
                }

                // the base installed PID must be the *
                string pidd = Decrypt(pidData.PID, key);

                XmlSerializer pidDeserializer = new XmlSerializer(typeof(sprd));
                StringReader pid_reader = new StringReader(pidd);
                sprd farmSprdPID = (sprd)pidDeserializer.Deserialize(pid_reader);
                // Additional users apply only to a "*" base licence; any other base returns
                // UsersLicenceNotRequired and nothing is saved.
                if (farmSprdPID.ol != "*")
                {
                    return (new PIDServiceDataResult()
                    {
                        LicenceIsValid = false,
                        LicenceErrorCode = LicenceErrorCodes.UsersLicenceNotRequired
                    });
                }


                // check the validity of the new PID
                string xpidd = Decrypt(PID, key);
                // Same shape test as in SetPIDServiceDataInternal; text of any other shape returns
                // PIDDecryptionError before it is deserialized.
                if (!(xpidd.StartsWith("<sprd ") && xpidd.EndsWith("/>")))
                {
                    return (new PIDServiceDataResult()
                    {
                        LicenceIsValid = false,
                        LicenceErrorCode = LicenceErrorCodes.PIDDecryptionError
                    });
                }

                StringReader xpid_reader = new StringReader(xpidd);
                sprd newSprdPid = (sprd)pidDeserializer.Deserialize(xpid_reader);

                // The caller's PIDGuid must match the new PID's pg, compared without regard to
                // case.
                if (!PIDGuid.Equals(newSprdPid.pg, StringComparison.InvariantCultureIgnoreCase))
                {
                    return (new PIDServiceDataResult()
                    {
                        LicenceIsValid = false,
                        LicenceErrorCode = LicenceErrorCodes.PIDGuidMissmatch
                    });
                }

                // Here the farm check depends on the new PID's own ol, unlike
                // SetOptionsServiceDataInternal, which uses the base licence's ol.
                if (newSprdPid.ol == "*")
                {
                    Guid farmId = SPFarm.Local.Id;
                    if (!farmId.ToString().Equals(newSprdPid.fg, System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        return (new PIDServiceDataResult()
                        {
                            LicenceIsValid = false,
                            LicenceErrorCode = LicenceErrorCodes.NotForThisFarm
                        });
                    }
                }

                // The key list is created on first use and saved only when a new key is added
                // below.
                AdditonalUsersLicenceKeys additonalUsersLicences = service.GetChild<AdditonalUsersLicenceKeys>("lsaUserLicensesKeys");
                if (additonalUsersLicences == null)
                {
                    // null -- so no additional users licensed used!! -- this is first time so create the link in the farm root stuff
                    additonalUsersLicences = new AdditonalUsersLicenceKeys(service);
                }

                // Check if the new additional user licence has already been added to the farm
                PIDData newAdditonalUserLicence = service.GetChild<PIDData>(newSprdPid.ui);
                // The ui value identifies the licence, so installing the same ui again follows the
                // renewal path instead of adding a second entry.
                bool newRecord = false;
                if (newAdditonalUserLicence == null)
                {
                    newRecord = true;
                    newAdditonalUserLicence = new PIDData(service, newSprdPid.ui);
                    // The new key is added and the key list saved at once, before the licence
                    // record itself is updated further down.
                    additonalUsersLicences.UserLicensesKeys.Add(newSprdPid.ui);
                    additonalUsersLicences.Update();
                }

                // For an existing record the renewal checks always run here, not only for "*"
                // licences as in SetPIDServiceDataInternal: the pg must match exactly, the expiry
                // must be later, and au must be unchanged.
                if (!newRecord)
                {
                    // have to check more stuff if this is an upgrade
                    StringReader pidReader = new StringReader(Decrypt(newAdditonalUserLicence.PID, key));
                    sprd previousSprdPid = (sprd)pidDeserializer.Deserialize(pidReader);

                    if (newSprdPid.pg != previousSprdPid.pg)
                    {
                        return (new PIDServiceDataResult()
                        {
                            LicenceIsValid = false,
                            LicenceErrorCode = LicenceErrorCodes.PIDGuidMissmatch2
                        });
                    }

                    // Compare(new, old) is 0 for a re-install and negative for an older licence;
                    // both are rejected.
                    var dateResult = DateTime.Compare(
                        DateTime.ParseExact(newSprdPid.ed, "yyyyMMddTHHmmssZ", System.Globalization.CultureInfo.InvariantCulture),
                        DateTime.ParseExact(previousSprdPid.ed, "yyyyMMddTHHmmssZ", System.Globalization.CultureInfo.InvariantCulture));

                    if (dateResult == 0)
                    {
                        return (new PIDServiceDataResult()
                        {
                            LicenceIsValid = false,
                            LicenceErrorCode = LicenceErrorCodes.AlreadyInstalled
                        });
                    }
                    else if (dateResult < 0)
                    {
                        return (new PIDServiceDataResult()
                        {
                            LicenceIsValid = false,
                            LicenceErrorCode = LicenceErrorCodes.Expired
                        });
                    }

                    if (newSprdPid.au != previousSprdPid.au) // someone has fiddled with it -- something isnt right!
                    {
                        return (new PIDServiceDataResult()
                        {
                            LicenceIsValid = false,
                            LicenceErrorCode = LicenceErrorCodes.PIDUsersMissmatch
                        });
                    }

                }

                web.AllowUnsafeUpdates = true;

                newAdditonalUserLicence.PIDGuid = PIDGuid;  // Sets the child property PIDGuid in lsaPIDData
                newAdditonalUserLicence.PID = PID;
                // Users is taken from the PID's au, not from a count supplied by the caller.
                newAdditonalUserLicence.Users = int.Parse(newSprdPid.au);

                // Saves the licence record under its ui name; GetPIDServiceDataInternal will find
                // it through the key list.
                newAdditonalUserLicence.Update();
                web.AllowUnsafeUpdates = false;

                return (new PIDServiceDataResult()
                {
                    LicenceIsValid = true,
                    PricePlan = newSprdPid.pp,
                    LicenceeEmail = newSprdPid.le,
                    InitialLicenceDate = (string.IsNullOrEmpty(newSprdPid.ss) ? newSprdPid.sd : newSprdPid.ss),
                    Expires = newSprdPid.ed,
                    PIDGuid = newSprdPid.pg,
                    o1 = newSprdPid.ol,
                    PID = PID,
                    FarmID = SPFarm.Local.Id.ToString(),
                    OrganisationSizeName = newSprdPid.on,
                    isDEBUG = isDebug
                });
            }
        }

        /// <summary>
        /// Adds or renews an options licence. Like additional-user licences, it is stored as a
        /// PIDData child named by ui and listed under "lsaOptionsLicensesKeys". Unlike
        /// SetAdditionalUsersServiceDataInternal, it accepts any base licence, and the farm check
        /// depends on the base install's ol rather than the new PID's.
        /// </summary>
        internal static PIDServiceDataResult SetOptionsServiceDataInternal(string PIDGuid, string PID, bool isDebug, int users = 0)
        {
            using (SPWeb web = SPContext.Current.Web)
            {
                ZenveraService service = SPFarm.Local.Services.GetValue<ZenveraService>();
                if (service == null)
                {
                    return (new PIDServiceDataResult()
                    {
                        LicenceIsValid = false
                    });
                }

                // check we have a PIDGuid in our farm
                PIDData pidData = service.GetChild<PIDData>("lsaPIDData");
                if (pidData == null)
                {
                    return (new PIDServiceDataResult()
                    {
                        LicenceIsValid = false,
                        LicenceErrorCode = LicenceErrorCodes.NoPIDDataPresent
                    });
                }

                // The base PID is decrypted only so that its ol can be read for the farm check
                // below.
                string pidd = Decrypt(pidData.PID, key);

                XmlSerializer pidDeserializer = new XmlSerializer(typeof(sprd));
                StringReader pid_reader = new StringReader(pidd);
                sprd farmSprdPID = (sprd)pidDeserializer.Deserialize(pid_reader);


                // check the validity of the new PID
                string xpidd = Decrypt(PID, key);
                // Same shape test as the other Set methods.
                if (!(xpidd.StartsWith("<sprd ") && xpidd.EndsWith("/>")))
                {
                    return (new PIDServiceDataResult()
                    {
                        LicenceIsValid = false,
                        LicenceErrorCode = LicenceErrorCodes.PIDDecryptionError
                    });
                }

                StringReader xpid_reader = new StringReader(xpidd);
                sprd newSprdPid = (sprd)pidDeserializer.Deserialize(xpid_reader);

                // PIDGuid must match the new PID's pg, compared without regard to case.
                if (!PIDGuid.Equals(newSprdPid.pg, StringComparison.InvariantCultureIgnoreCase))
                {
                    return (new PIDServiceDataResult()
                    {
                        LicenceIsValid = false,
                        LicenceErrorCode = LicenceErrorCodes.PIDGuidMissmatch
                    });
                }

                // key on the original install
                if (farmSprdPID.ol == "*")
                {
                    // With a "*" base licence, every options PID must carry this farm's id in fg;
                    // with any other base, fg is not checked.
                    Guid farmId = SPFarm.Local.Id;
                    if (!farmId.ToString().Equals(newSprdPid.fg, System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        return (new PIDServiceDataResult()
                        {
                            LicenceIsValid = false,
                            LicenceErrorCode = LicenceErrorCodes.NotForThisFarm
                        });
                    }
                }

                // Created on first use; saved only when a new key is added.
                OptionsLicenceKeys optionsLicences = service.GetChild<OptionsLicenceKeys>("lsaOptionsLicensesKeys");
                if (optionsLicences == null)
                {
                    // null -- so no options licences used -- this is first time so create the link in the farm root stuff
                    optionsLicences = new OptionsLicenceKeys(service);
                }

                // Check if the new options licence has already been added to the farm
                PIDData optionsLicence = service.GetChild<PIDData>(newSprdPid.ui);
                // An existing child with the same ui means this is a renewal of that option.
                bool newRecord = false;
                if (optionsLicence == null)
                {
                    newRecord = true;
                    optionsLicence = new PIDData(service, newSprdPid.ui);
                    // The key is recorded and saved before the renewal checks and before the
                    // licence itself is updated.
                    optionsLicences.OptionsLicencesKeys.Add(newSprdPid.ui);
                    optionsLicences.Update();
                }
                
                // Same renewal checks as for additional-user licences: exact pg, later expiry,
                // unchanged au.
                if (!newRecord)
                {
                    // have to check more stuff if this is an upgrade
                    StringReader pidReader = new StringReader(Decrypt(optionsLicence.PID, key));
                    sprd previousSprdPid = (sprd)pidDeserializer.Deserialize(pidReader);

                    if (newSprdPid.pg != previousSprdPid.pg)
                    {
                        return (new PIDServiceDataResult()
                        {
                            LicenceIsValid = false,
                            LicenceErrorCode = LicenceErrorCodes.PIDGuidMissmatch2
                        });
                    }

                    var dateResult = DateTime.Compare(
                        DateTime.ParseExact(newSprdPid.ed, "yyyyMMddTHHmmssZ", System.Globalization.CultureInfo.InvariantCulture),
                        DateTime.ParseExact(previousSprdPid.ed, "yyyyMMddTHHmmssZ", System.Globalization.CultureInfo.InvariantCulture));

                    if (dateResult == 0)
                    {
                        return (new PIDServiceDataResult()
                        {
                            LicenceIsValid = false,
                            LicenceErrorCode = LicenceErrorCodes.AlreadyInstalled
                        });
                    }
                    else if (dateResult < 0)
                    {
                        return (new PIDServiceDataResult()
                        {
                            LicenceIsValid = false,
                            LicenceErrorCode = LicenceErrorCodes.Expired
                        });
                    }

                    if (newSprdPid.au != previousSprdPid.au) // someone has fiddled with it -- something isnt right!
                    {
                        return (new PIDServiceDataResult()
                        {
                            LicenceIsValid = false,
                            LicenceErrorCode = LicenceErrorCodes.PIDUsersMissmatch
                        });
                    }

                }

                web.AllowUnsafeUpdates = true;

                optionsLicence.PIDGuid = PIDGuid;  // Sets the child property PIDGuid in lsaPIDData
                optionsLicence.PID = PID;
                // au is the option number that PIdOptionsCheck compares; 1 is the value the shadow
                // list helpers require.
                optionsLicence.Users = int.Parse(newSprdPid.au);

                optionsLicence.Update();
                web.AllowUnsafeUpdates = false;

                return (new PIDServiceDataResult()
                {
                    LicenceIsValid = true,
                    PricePlan = newSprdPid.pp,
                    LicenceeEmail = newSprdPid.le,
                    InitialLicenceDate = (string.IsNullOrEmpty(newSprdPid.ss) ? newSprdPid.sd : newSprdPid.ss),
                    Expires = newSprdPid.ed,
                    PIDGuid = newSprdPid.pg,
                    o1 = newSprdPid.ol,
                    PID = PID,
                    FarmID = SPFarm.Local.Id.ToString(),
                    OrganisationSizeName = newSprdPid.on,
                    isDEBUG = isDebug
                });
            }
        }

        #endregion


        /// <summary>
        /// Creates the shadow list in targetWeb at Lists/rausettings from the template feature that
        /// LFSRegisterLibraryToShadowList also checks, then saves NavigateForFormsPages as false.
        /// It checks neither whether the list exists nor the licence; LFSAddShadowList adds those
        /// checks.
        /// </summary>
        internal static SPList AddShadowList(SPWeb targetWeb)
        {
            // Substring(1) drops the leading slash so that the URL is relative to the web; the
            // description records the web title, for example "For: Team Site".
            var _shadowListId = targetWeb.Lists.Add(@"Lēgeris Reading Categories", "For: " + targetWeb.Title, @"/Lists/rausettings".Substring(1), @"c4ddb3f8-a75c-48b2-9308-8dd2386ecec6", 10001, "100");

            SPList rausettings = targetWeb.Lists[_shadowListId];
            rausettings.NavigateForFormsPages = false;
            rausettings.Update();

            return rausettings;
        }

        /// <summary>
        /// Public entry point: it requires options licence 1 and refuses a web that already has a
        /// folder at the shadow list URL.
        /// </summary>
        public static SPList LFSAddShadowList(SPWeb targetWeb)
        {
            if (!PIdOptionsCheck(1))
            {
                throw new NotSupportedException(SDKNOTLICENCED);
            }

            // A web whose ServerRelativeUrl already ends in "/", such as the root web "/", gets
            // "/Lists/rausettings"; a web at "/sites/hr" gets "/sites/hr/Lists/rausettings".
            // Either way no double slash appears.
            string shadowListUrl = targetWeb.ServerRelativeUrl.EndsWith("/") ? targetWeb.ServerRelativeUrl + @"/Lists/rausettings".Substring(1) : targetWeb.ServerRelativeUrl + @"/Lists/rausettings";
            SPFolder rausettings = targetWeb.GetFolder(shadowListUrl);

            // GetFolder returns an object even for a missing path, so Exists is what shows whether
            // the list is already there.
            if (rausettings.Exists)
            {
                throw new NotSupportedException("This site already contains a Zenvera shadow list");
            }

            return AddShadowList(targetWeb);
        }

        /// <summary>
        /// Links a library to a shadow list. It registers the pair with the service, writes two
        /// property-bag entries and a hidden metadata column to the library, and can also create
        /// default site and library reading categories. It returns the library category item, or
        /// null when no defaults are asked for.
        /// </summary>
        internal static SPListItem RegisterLibraryToShadowList(SPList listToBeZenveraEnabled, SPList shadowList, bool addDefaultReadingCategories = false)
        {


            // At least one of versioning or content approval must be on; otherwise
            // ArgumentException is thrown before anything changes.
            if (!listToBeZenveraEnabled.EnableVersioning && !listToBeZenveraEnabled.EnableModeration)
            {
                throw new ArgumentException(@"Versioning and/or Approval must be enabled for this library to enable Zenvera", "listToBeZenveraEnabled");
            }

            ZenveraForSharePointServiceClient service = new ZenveraForSharePointServiceClient();
            // The database registration comes first, so it is already recorded when any later
            // SharePoint step runs.
            service.RegisterrauEnabledLibrary(new Location(listToBeZenveraEnabled), new Location(shadowList));

            // Properties.Add throws when the key is already present, which is why
            // LFSRegisterLibraryToShadowList refuses libraries that already carry the owning
            // shadow list key. The value "webId;listId" is what the targeting methods split on
            // ';'.
            listToBeZenveraEnabled.RootFolder.Properties.Add(serviceConsts.RAUProperties.RAU_OwningShadowList.ToString(), string.Format(@"{0};{1}", shadowList.ParentWeb.ID.ToString(), shadowList.ID.ToString()));
            // Records the library's own id at the moment it was enabled.
            listToBeZenveraEnabled.RootFolder.Properties.Add(serviceConsts.RAUProperties.RAU_IDWhenEnabled.ToString(), listToBeZenveraEnabled.ID.ToString());
            listToBeZenveraEnabled.RootFolder.Update();

            // The hidden note column is looked up by static name, so re-enabling a library reuses
            // the column and only refreshes its default value.
            SPField fld = listToBeZenveraEnabled.Fields.TryGetFieldByStaticName(@"_rauEnabledMetadata");
            string newFieldInternalName;
            if (fld == null)
            {
                // Fields.Add returns the internal name that SharePoint assigned, and that name is
                // used to fetch the new field after the list update.
                newFieldInternalName = listToBeZenveraEnabled.Fields.Add(@"_rauEnabledMetadata", SPFieldType.Note, false);
                listToBeZenveraEnabled.Update();
                fld = listToBeZenveraEnabled.Fields.GetFieldByInternalName(newFieldInternalName);
                fld.Description = @"DO NOT DELETE - This column is required by Lēgeris";
                // The default "webId;listId;webTitle;listTitle" gives new items the location of
                // their shadow list; the column is then made read-only and hidden.
                fld.DefaultValue = string.Format(@"{0};{1};{2};{3}", shadowList.ParentWeb.ID.ToString(), shadowList.ID.ToString(), shadowList.ParentWeb.Title, shadowList.Title);
                fld.ReadOnlyField = true;
                fld.Hidden = true;
                fld.Update();
            }
            else
            {
                fld.DefaultValue = string.Format(@"{0};{1};{2};{3}", shadowList.ParentWeb.ID.ToString(), shadowList.ID.ToString(), shadowList.ParentWeb.Title, shadowList.Title);
                fld.Update();
            }

            // Without default categories the registration stops here and returns null.
            if (!addDefaultReadingCategories)
                return null;

            SPQuery q = new SPQuery();
            // Looks for an existing site reading category whose rauLevel1 is "Site: " followed by
            // the web title, for example "Site: Team Site".
            q.Query = string.Format(@"<Where><And><Eq><FieldRef Name='ContentType' /><Value Type='Computed'>Site reading category</Value></Eq><Eq><FieldRef Name='rauLevel1' /><Value Type='Text'>Site: {0}</Value></Eq></And></Where>", listToBeZenveraEnabled.ParentWeb.Title);
            SPListItemCollection response = shadowList.GetItems(q);
            SPListItem siteReadingCategoryItem;

            // The first match is reused; a new site category is created only when none exists.
            if (response.Count == 0)
            {
                // Create the site reading category in the shadow list
                siteReadingCategoryItem = AddSiteReadingCategory(listToBeZenveraEnabled, shadowList);
            }
            else
            {
                siteReadingCategoryItem = response[0];
            }

            // The library category always inherits from the site category found or created just
            // above.
            return AddLibraryReadingCategory(listToBeZenveraEnabled, shadowList, siteReadingCategoryItem);
        }

        /// <summary>
        /// Public entry point. It needs options licence 1, a list made from the shadow list
        /// template feature and a library not yet enabled, and it activates the web feature when
        /// needed before registering.
        /// </summary>
        public static SPListItem LFSRegisterLibraryToShadowList(SPList listToZenveraEnabled, SPList shadowList, bool addDefaultReadingCategories = false)
        {
            if (!PIdOptionsCheck(1))
            {
                throw new NotSupportedException(SDKNOTLICENCED);
            }

            // The same feature id that AddShadowList passes to Lists.Add, so lists created there
            // pass this check.
            if (shadowList.TemplateFeatureId != new Guid("c4ddb3f8-a75c-48b2-9308-8dd2386ecec6"))
            {
                throw new ArgumentException("Not a Zenvera shadow list", "shadowList");
            }

            // Checked here because RegisterLibraryToShadowList adds this key with Properties.Add,
            // which would fail on a second call.
            if (listToZenveraEnabled.RootFolder.Properties.ContainsKey(serviceConsts.RAUProperties.RAU_OwningShadowList.ToString()))
            {
                throw new ArgumentException(@"List is already Zenvera enabled", "listToZenveraEnabled");
            }

            // Features[id] is null when the feature is not active on the web, so the feature is
            // activated only once.
            if (listToZenveraEnabled.ParentWeb.Features[new Guid("13cd48be-f4e6-46a5-b3ca-a198dafda3dc")] == null)
            {
                listToZenveraEnabled.ParentWeb.Features.Add(new Guid("13cd48be-f4e6-46a5-b3ca-a198dafda3dc"));
            }

            return RegisterLibraryToShadowList(listToZenveraEnabled, shadowList, addDefaultReadingCategories);
        }

        /// <summary>
        /// Creates a site-level reading category item for the library's web. The multi-column value
        /// is sized to the ReadingCategoryFieldColumn enum and filled with defaults, and
        /// ResolveInheritance then runs with level -1 and no parent id. Afterwards slot 0 of the
        /// stored value is overwritten with the serialized column states before the item is saved.
        /// </summary>
        internal static SPListItem AddSiteReadingCategory(SPList targetLibrary, SPList shadowList)
        {
            var documentReadingCategory = shadowList.Items.Add();
            documentReadingCategory["ContentTypeId"] = shadowList.ContentTypes["Site reading category"].Id;
            // Stored as ";#webId::listId;#webTitle;#", so the value holds both ids and the web
            // title.
            documentReadingCategory["Site"] = string.Format(";#{0}::{1};#{2};#", targetLibrary.ParentWeb.ID.ToString(), targetLibrary.ID.ToString(), targetLibrary.ParentWeb.Title);

            // One slot per enum name, so a new value added to ReadingCategoryFieldColumn widens
            // every category value created from then on.
            int len = Enum.GetNames(typeof(serviceConsts.ReadingCategoryFieldColumn)).Length;
            var targetInheritedColumnValuesInitState = new SPFieldMultiColumnValue(len);
            var targetReadingCategoryColumnStates = new SPFieldMultiColumnValue(len);
            
            // The defaults are written to the item before inheritance is resolved, so
            // ResolveInheritance starts from them.
            InheritanceResolution.InitialiseDefaultValues(targetInheritedColumnValuesInitState);
            documentReadingCategory["rau_x0020_Reading_x0020_Category"] = targetInheritedColumnValuesInitState;

            var targetInheritedColumnValues = new SPFieldMultiColumnValue(Enum.GetNames(typeof(serviceConsts.ReadingCategoryFieldColumn)).Length);
            // documentReadingCategory is passed by ref and may have its column value rewritten,
            // which is why the value is read back from the item afterwards instead of reusing the
            // local.
            InheritanceResolution.ResolveInheritance(
                -1, 
                ref documentReadingCategory,
                string.Empty,
                ref targetReadingCategoryColumnStates,
                ref targetInheritedColumnValues);

            // Re-read so that any values written by ResolveInheritance are kept.
            targetInheritedColumnValuesInitState = (SPFieldMultiColumnValue)documentReadingCategory["rau_x0020_Reading_x0020_Category"];
            // Slot 0 holds the serialized column states and replaces whatever default was there.
            targetInheritedColumnValuesInitState[0] = InheritanceResolution.SetReadingCategoryColumnStates(targetReadingCategoryColumnStates);
            documentReadingCategory["rau_x0020_Reading_x0020_Category"] = targetInheritedColumnValuesInitState;

            // Nothing reaches the list until Update; the returned item is the saved one.
            documentReadingCategory.Update();

            return documentReadingCategory;
        }

        /// <summary>
        /// Creates the library-level category under siteReadingCategoryItem. It records the parent
        /// in a lookup-style value and in Inherits, resolves inheritance at level 0 from the
        /// parent's id, and writes the column states into slot 0 just as for site categories.
        /// </summary>
        internal static SPListItem AddLibraryReadingCategory(SPList targetLibrary, SPList shadowList, SPListItem siteReadingCategoryItem)
        {
            var documentReadingCategory = shadowList.Items.Add();
            documentReadingCategory["ContentTypeId"] = shadowList.ContentTypes["Document Library reading category"].Id;
            // The value is ";#id;#Title (content type);#", for example ";#7;#Team Site (Site
            // reading category);#" for a parent with ID 7.
            documentReadingCategory["rauInheritsLibrary"] = string.Format(@";#{0};#{1};#", siteReadingCategoryItem.ID.ToString(), String.Format(@"{0} ({1})", siteReadingCategoryItem.Title, siteReadingCategoryItem.ContentType.Name));
            // Stored as ";#webId::listId;#Library - Web;#", so the display part names the library
            // first and then its web.
            documentReadingCategory["Library"] = string.Format(@";#{0}::{1};#{2} - {3};#", targetLibrary.ParentWeb.ID.ToString(), targetLibrary.ID.ToString(), targetLibrary.Title, targetLibrary.ParentWeb.Title);
            // The parent's numeric ID, the same one passed as text to ResolveInheritance below.
            documentReadingCategory["Inherits"] = siteReadingCategoryItem.ID;

            int len = Enum.GetNames(typeof(serviceConsts.ReadingCategoryFieldColumn)).Length;
            var targetInheritedColumnValuesInitState = new SPFieldMultiColumnValue(len);
            var targetReadingCategoryColumnStates = new SPFieldMultiColumnValue(len);

            InheritanceResolution.InitialiseDefaultValues(targetInheritedColumnValuesInitState);
            documentReadingCategory["rau_x0020_Reading_x0020_Category"] = targetInheritedColumnValuesInitState;
            
            var targetInheritedColumnValues = new SPFieldMultiColumnValue(Enum.GetNames(typeof(serviceConsts.ReadingCategoryFieldColumn)).Length);
            // Level 0 with the parent's id lets inheritance start from the site category instead
            // of from nothing.
            InheritanceResolution.ResolveInheritance(
                0,
                ref documentReadingCategory,
                siteReadingCategoryItem.ID.ToString(),
                ref targetReadingCategoryColumnStates,
                ref targetInheritedColumnValues);
            
            // Read back for the same reason as in AddSiteReadingCategory: ResolveInheritance may
            // have changed the stored value.
            targetInheritedColumnValuesInitState = (SPFieldMultiColumnValue)documentReadingCategory["rau_x0020_Reading_x0020_Category"];
            targetInheritedColumnValuesInitState[0] = InheritanceResolution.SetReadingCategoryColumnStates(targetReadingCategoryColumnStates);
            documentReadingCategory["rau_x0020_Reading_x0020_Category"] = targetInheritedColumnValuesInitState;

            documentReadingCategory.Update();

            return documentReadingCategory;
        }

        /// <summary>
        /// Reports whether an options licence whose au equals option is installed. Each call
        /// rebuilds the whole licence summary with debug off, including its four database counts,
        /// and any exception from that passes on to the caller.
        /// </summary>
        internal static bool PIdOptionsCheck(int option)
        {
            PIDServiceDataResult result =  GetPIDServiceDataInternal(false);
            // No options licences at all means false without scanning.
            if(result.optionsLicenses == null|| result.optionsLicenses.Length == 0)
            {
                return false;
            }

            foreach(PIDServiceDataResult license in result.optionsLicenses)
            {
                // AddtionalUsers carries the option licence's au value, so option 1 matches a
                // licence whose au is "1"; the first match ends the loop.
                if(license.AddtionalUsers == option)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
