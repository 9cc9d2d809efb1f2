using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.Xml;
using Zenvera.Service.Administration;
using Zenvera.Service.Helpers;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Claims;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Linq;
using System.DirectoryServices.AccountManagement;
using System.Web.Hosting;

namespace Zenvera.Service.TimerJobs
{
    /// <summary>
    /// The instance fields below carry one event's context from ProcessEvent through ItemCheckedIn
    /// into AddTemplatesForNotificationCycle and are overwritten by the next event, so these
    /// methods depend on being called in that order on the same instance. The static fields are
    /// shared by every instance of the job.
    /// </summary>
    public class DocumentEventsJob : SPServiceJobDefinition
    {
        /// <summary>
        /// Passed by ref into every Diagnostics call and every helper that logs; the constructors
        /// obtain it from InitialiseDiagnostics.
        /// </summary>
        private RAULogger rauLogger;
        /// <summary>
        /// Set anew for each service application instance in Execute. Every database call in this
        /// class takes its connection string from it, and it is passed on to the helpers that read
        /// group and list members.
        /// </summary>
        private ZenveraForSharePointWCFService lfsWcfService;
        /// <summary>
        /// Per-column state flags for the reading category, decoded by GetColumnStates into
        /// inherited, locked and own-data booleans. IsDocumentTargeted and ResolveInheritance
        /// receive it by ref; InitialiseColumnStatesAndInheritedValues fills it only when it is
        /// still null.
        /// </summary>
        private SPFieldMultiColumnValue m_targetReadingCategoryColumnStates;
        /// <summary>
        /// Column values produced by inheritance resolution. ItemCheckedIn merges the category's
        /// own values into it, and ClearInheritedValues replaces it with a fresh array sized to the
        /// ReadingCategoryFieldColumn enum.
        /// </summary>
        private SPFieldMultiColumnValue m_targetInheritedColumnValues;
        /// <summary>
        /// After the merge in ItemCheckedIn this holds the definition columns that
        /// AddTemplatesForNotificationCycle reads by index, for example column 1 as the business
        /// description and column 18 as the owner SIDs.
        /// </summary>
        private SPFieldMultiColumnValue notificationDefinitions;
        /// <summary>
        /// Opened from the web and list GUIDs in the target list's RAU_OwningShadowList property;
        /// IsDocumentTargeted looks up the document's reading category in it.
        /// </summary>
        private SPList shadowList;
        /// <summary>
        /// The document's library. Its EnableVersioning and EnableModeration settings decide which
        /// filters apply in ItemCheckedIn, and its items are re-read by ID when a live SharePoint
        /// item is needed.
        /// </summary>
        private SPList targetList;
        private string shadowListLocationId = string.Empty;
        /// <summary>
        /// The reading category item returned by IsDocumentTargeted; its UniqueId identifies the
        /// category in the database and its parent site is used to resolve owner and recipient
        /// SIDs.
        /// </summary>
        private SPListItem readingCategoryItem;
        /// <summary>
        /// The Document deserialised from the queue row rather than a live SharePoint item, so its
        /// version, check-out state, moderation status and Modified value are those captured when
        /// the event was queued.
        /// </summary>
        private Document targetItem;
        /// <summary>
        /// Location ID of the target document's list item. The owner summary block parses it with
        /// new Guid, so it must hold GUID text by then.
        /// </summary>
        private string targetItemLocationId = string.Empty;
        /// <summary>
        /// Id of the most recent base template insert. ItemCheckedIn resets it to -1 per event;
        /// child reminder, overdue and summary rows reference it, and recipient resolution queries
        /// by it.
        /// </summary>
        private int emailTemplateId = -1;
        /// <summary>
        /// Shared by all instances; InitialiseDiagnostics receives it by ref together with _lock,
        /// so the first constructor call can set it up for the rest.
        /// </summary>
        public static TraceDetails traceDetails = null;
        private static object _lock = new object();


        /// <summary>
        /// Parameterless constructor: sets up diagnostics, then takes the title from serviceConsts
        /// instead of from a name argument.
        /// </summary>
        public DocumentEventsJob()
        {
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);
            Title = serviceConsts.documentEventsTimerJobName;
        }

        /// <summary>
        /// Named constructor: registers the job with the given service through the base class and
        /// uses the same name as the title.
        /// </summary>
        public DocumentEventsJob(string name, SPService service)
            : base(name, service)
        {
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);
            Title = name;
        }

        public override string Description
        {
            get { return "Processes Lēgeris for SharePoint document events."; }
        }

        #region Execute()
        /// <summary>
        /// For each service application instance, repeatedly calls procDequeueEvents and processes
        /// every returned row until a call returns no rows or the timer service asks the job to
        /// stop. A stop request also ends the outer loop, so later instances wait for the next run.
        /// </summary>
        public override void Execute(SPJobState jobState)
        {
            Diagnostics.TraceToDeveloper("++Execute()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

            // The instance names are read from a child object of the service; each name is then
            // used to fetch its own ZenveraServiceApplication child.
            ServiceApplicationInstanceNames serviceApplicationNames = base.Service.GetChild<ServiceApplicationInstanceNames>("lsaServiceApplicationInstanceNames");
            foreach (string serviceApplicationInstanceName in serviceApplicationNames.InstanceNames)
            {
                Diagnostics.TraceToDeveloper("Processing ServiceApplicationInstanceName: " + serviceApplicationInstanceName, 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);
                ZenveraServiceApplication lsaInstance = base.Service.GetChild<ZenveraServiceApplication>(serviceApplicationInstanceName);
                // An instance name whose child cannot be found is skipped so the remaining
                // instances are still processed.
                if (lsaInstance == null)
                {
                    Diagnostics.TraceToDeveloper(" Service application instance == null; continue", 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);
                    continue;
                }

                // Replaces the service wrapper for this instance; everything called from
                // ProcessEvent down uses it, so it must be set before the first event is handled.
                lfsWcfService = new ZenveraForSharePointWCFService(lsaInstance);

                using (SqlConnection dbConnection = new SqlConnection(lfsWcfService.Database.DatabaseConnectionString))
                {
                    // Stays true only when the do-while ends because jobState.ShouldStop became
                    // true; the no-rows path sets it to false before leaving.
                    bool eventsFound = true;
                    do
                    {
                        // Opened on every pass because ExecuteReader with
                        // CommandBehavior.CloseConnection closes the connection when the reader is
                        // disposed at the end of the previous pass.
                        dbConnection.Open();
                        using (var scope = new
                          SPMonitoredScope(this.GetType().ToString() + " [dbo].[procDequeueEvents]"))
                        {
                            using (var dbCommand = new SqlCommand("[dbo].[procDequeueEvents]"))
                            {
                                dbCommand.CommandType = CommandType.StoredProcedure;
                                dbCommand.Connection = dbConnection;
                                Diagnostics.TraceToDeveloper(string.Format(" before ExecuteReader(\"[dbo].[procDequeueEvents]\") Database: {0}", dbConnection.Database), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);

                                // Each call to the procedure returns the batch of rows it
                                // dequeues; the loop asks again after the batch is handled, so
                                // events queued meanwhile are picked up in the same run.
                                using (var dataReader = dbCommand.ExecuteReader(CommandBehavior.CloseConnection))
                                {
                                    // This break leaves the do-while, not the read loop: an empty
                                    // result ends processing for this instance and lets the
                                    // foreach move on to the next one.
                                    if (!dataReader.HasRows)
                                    {
                                        Diagnostics.TraceToDeveloper(" no rows to process.", 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);
                                        eventsFound = false;
                                        break;
                                    }

                                    while (dataReader.Read())
                                    {
                                        using (var procScope = new
                                         SPMonitoredScope(this.GetType().ToString() + " ProcessEvent"))
                                        {
                                            // read new rows
                                            XmlReader reader =
                                            XmlReader.Create(
                                            new StringReader((string)dataReader[dataReader.GetOrdinal("DocumentObj")]));
                                            // The DocumentObj column holds a data-contract XML
                                            // serialisation of a Document. Exceptions from this
                                            // deserialisation or from the column casts below are
                                            // not caught in Execute, unlike failures inside
                                            // ProcessEvent, which are logged there.
                                            DataContractSerializer deserializer = new DataContractSerializer(typeof(Document));
                                            Document doc = (Document)deserializer.ReadObject(reader);
                                            reader.Close();

                                            // The columns must hold exactly a Guid, a smallint and
                                            // a datetime, because the unboxing casts fail on any
                                            // other type or on DBNull.
                                            ProcessEvent((Guid)dataReader[dataReader.GetOrdinal("LocationID")],
                                                (short)dataReader[dataReader.GetOrdinal("EventType")],
                                                (DateTime)dataReader[dataReader.GetOrdinal("Created")],
                                                doc);
                                        }
                                    }

                                    dataReader.Close();
                                }
                            }
                        }
                    } while (!jobState.ShouldStop);

                    // Reached after the do-while only when ShouldStop ended it with events still
                    // flowing; breaking here skips the remaining service application instances for
                    // this run.
                    if (eventsFound) break;
                }
            }

            Diagnostics.TraceToDeveloper("--Execute()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }

        /// <summary>
        /// Opens the site, web, target list and shadow list for one queued event and dispatches on
        /// its type. Failures, and an event from another farm, are logged and not rethrown.
        /// </summary>
        private void ProcessEvent(Guid locationID, short eventId, DateTime when, Document document)
        {
            Diagnostics.TraceToDeveloper(String.Format("++ProcessEvent() {0} ItemId: {1} at {2} LocationId: {3}",
                Enum.GetName(typeof(serviceConsts.RAUEvents), eventId),
                document.ID.ToString(),
                when.ToString(),
                locationID.ToString()),
                0, TraceSeverity.Medium, ref rauLogger, traceDetails);

            // The location row supplies the farm, site, web and list IDs used to reopen the
            // document's library.
            Location location = DatabaseHelpers.GetLocation(locationID, lfsWcfService, ref rauLogger);

            // Events are compared against the local farm ID because the site and web below can
            // only be opened within this farm.
            Guid farmId = SPFarm.Local.Id;
            if (!farmId.Equals(location.FarmId))
            {
                NotImplementedException notImplemented = new NotImplementedException("RAU ItemAdded document is not in the local farm and remote farms are not supported.");
                Diagnostics.LogToOperations(notImplemented, 3999, EventSeverity.Warning, ref rauLogger, traceDetails);
                // The event is logged and skipped, so the rest of the dequeued batch is still
                // processed.
                return;
            }

            try
            {
                // SPSite and SPWeb objects are disposed by the using blocks, so targetList and
                // shadowList must not be used after this method returns.
                using (SPSite site = new SPSite(location.SiteId))
                {
                    Diagnostics.TraceToDeveloper(string.Format(
                        "Successfully accquired SPSite: '{0}' {1}",
                        site.ServerRelativeUrl,
                        site.ID.ToString()),
                        0, TraceSeverity.Verbose, ref rauLogger, traceDetails);

                    using (SPWeb web = site.OpenWeb(location.WebId))
                    {
                        Diagnostics.TraceToDeveloper(string.Format(
                            "Successfully accquired SPWeb: '{0}' {1} {2}",
                            web.Title,
                            web.ServerRelativeUrl,
                            web.ID.ToString()),
                            0, TraceSeverity.Verbose, ref rauLogger, traceDetails);

                        // targetList is taken from the web by the list ID in the location row; if
                        // the list no longer exists the indexer throws and the catch below logs
                        // the event.
                        targetList = web.Lists[location.ListId];
                        Diagnostics.TraceToDeveloper(string.Format(
                            "Successfully accquired SPList: '{0}' {1}",
                            targetList.Title,
                            targetList.ID.ToString()),
                            0, TraceSeverity.Verbose, ref rauLogger, traceDetails);

                        // The document is not re-read from SharePoint here; ItemCheckedIn decides
                        // on the queued snapshot.
                        targetItem = document;

                        Diagnostics.TraceToDeveloper(string.Format(
                            "Successfully accquired SPListItem: '{0}' {1}",
                            targetItem.Title,
                            document.ID.ToString()),
                            0, TraceSeverity.Verbose, ref rauLogger, traceDetails);

                        // The target list's root folder property is expected to hold
                        // "webGuid;listGuid" for its shadow list; index 0 opens the web and index
                        // 1 picks the list. A missing property makes the cast give null and Split
                        // throw, which the catch below logs.
                        String[] targetListProperty = ((string)targetList.RootFolder.Properties[serviceConsts.RAUProperties.RAU_OwningShadowList.ToString()]).Split(';');
                        // The shadow list's web is opened inside the same site collection as the
                        // target list.
                        using (SPWeb shadowListWeb = site.OpenWeb(new Guid(targetListProperty[0])))
                        {
                            Diagnostics.TraceToDeveloper(string.Format(
                                "Successfully accquired shadow list SPWeb: '{0}' {1} {2}",
                                shadowListWeb.Title,
                                shadowListWeb.ServerRelativeUrl,
                                shadowListWeb.ID.ToString()),
                                0, TraceSeverity.Verbose, ref rauLogger, traceDetails);

                            shadowList = shadowListWeb.Lists[new Guid(targetListProperty[1])];
                            Diagnostics.TraceToDeveloper(string.Format(
                                "Successfully accquired shadow list SPList: '{0}' {1}",
                                shadowList.Title,
                                shadowList.ID.ToString()),
                                0, TraceSeverity.Verbose, ref rauLogger, traceDetails);

                            // Added, updated and checked-in events end in the same ItemCheckedIn
                            // logic; an event number outside the enum reaches the default case and
                            // is logged by the catch below.
                            switch ((serviceConsts.RAUEvents)eventId)
                            {
                                case serviceConsts.RAUEvents.ItemAdded:
                                    ItemAdded();
                                    break;
                                case serviceConsts.RAUEvents.ItemCheckedIn:
                                    ItemCheckedIn();
                                    break;
                                case serviceConsts.RAUEvents.ItemCheckedOut:
                                    ItemCheckedOut();
                                    break;
                                case serviceConsts.RAUEvents.ItemDeleted:
                                    ItemDeleted();
                                    break;
                                case serviceConsts.RAUEvents.ItemUnCheckedOut:
                                    ItemUnCheckedOut();
                                    break;
                                case serviceConsts.RAUEvents.ItemUpdated:
                                    ItemUpdated();
                                    break;
                                default:
                                    throw (new SystemException("Unsupported serviceConsts.RAUEvents type in ProcessEvents"));
                            }
                        }
                    }
                }
            }
            catch (Exception unhandledException) // if SPSite() etc throws we cannot recover.
            {
                Diagnostics.LogToOperations(unhandledException, 3800, EventSeverity.Warning, ref rauLogger, traceDetails);
            }
            Diagnostics.TraceToDeveloper("--ProcessEvent()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }
        #endregion

        #region ItemCheckedIn()
        /// <summary>
        /// An added document is handled exactly like a check-in, so the same version and approval
        /// filters apply.
        /// </summary>
        internal void ItemAdded()
        {
            Diagnostics.TraceToDeveloper("++ItemAdded()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
            ItemCheckedIn();
            Diagnostics.TraceToDeveloper("--ItemAdded()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }

        /// <summary>
        /// An update is handled exactly like a check-in; the duplicate check in ItemCheckedIn stops
        /// a version that was already actioned from producing a second set of templates.
        /// </summary>
        internal void ItemUpdated()
        {
            Diagnostics.TraceToDeveloper("++ItemUpdated()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
            ItemCheckedIn();
            Diagnostics.TraceToDeveloper("--ItemUpdated()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }

        /// <summary>
        /// Writes one trace entry and changes nothing; the same holds for ItemDeleted and
        /// ItemUnCheckedOut below.
        /// </summary>
        internal void ItemCheckedOut()
        {
            Diagnostics.TraceToDeveloper("++ItemCheckedIut() NOT IMPLEMENTED", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }

        internal void ItemDeleted()
        {
            Diagnostics.TraceToDeveloper("++ItemDeleted() NOT IMPLEMENTED", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }

        internal void ItemUnCheckedOut()
        {
            Diagnostics.TraceToDeveloper("++ItemUnCheckedOut() NOT IMPLEMENTED", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }

        /// <summary>
        /// Decides whether the queued version should start notification cycles and, if so, writes
        /// its templates. Requires targetList, targetItem, shadowList and lfsWcfService to be set
        /// by ProcessEvent first. Filters run in order: checked out, then minor version, then not
        /// approved; only a version passing all three reaches the reading category lookup.
        /// </summary>
        internal void ItemCheckedIn()
        {
            string targetDocumentDebugInfo = String.Format("Item Id={0} Name={1} Title={2} Version={3} Library={4} {5} ",
                new object[] { targetItem.ID.ToString(),
                               targetItem.Name,
                               targetItem.Title,
                               targetItem.Version,
                               targetList.Title,
                               String.Format("{0} ({1})", targetList.ParentWebUrl, targetList.RootFolder.Url)});

            // The moderation status is appended only when the library uses moderation, since only
            // then is it meaningful in the trace.
            if (targetList.EnableModeration) targetDocumentDebugInfo += targetItem.ModerationStatus.ToString();

            Diagnostics.TraceToDeveloper(String.Format("++ItemCheckedIn() {0}", targetDocumentDebugInfo), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

            // skip if document is not checked in.
            if (targetList.EnableVersioning && targetItem.CheckOutType != SPFile.SPCheckOutType.None)
            {
                // Only applies when versioning is on: a document still checked out to someone is
                // left until a later event.
                Diagnostics.TraceToDeveloper(" Exiting ItemUpdated event item is checked out", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
            }
            else if (targetList.EnableVersioning && !targetItem.Version.EndsWith(".0")) // skip because it is not a major version
            {
                // With versioning on, "2.0" passes and "2.1" is skipped because only a version
                // string ending in ".0" counts as major.
                Diagnostics.TraceToDeveloper(" Exiting ItemUpdated event not a major version", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
            }
            else if (targetList.EnableModeration && targetItem.ModerationStatus != SPModerationStatusType.Approved)
            {
                // With moderation on, only an Approved version goes on; pending or rejected
                // versions produce no templates.
                Diagnostics.TraceToDeveloper(" Exiting ItemUpdated event - not Approved", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
            }
            else
            {
                // The live list item is fetched by ID for the targeting test, and the column state
                // and inherited value fields are passed by ref so the lookup can fill them. A null
                // result means the document has no reading category and nothing further is done.
                readingCategoryItem = LocateReadingCategory.IsDocumentTargeted(shadowList, targetList.Items.GetItemById(targetItem.ID), ref m_targetReadingCategoryColumnStates, ref m_targetInheritedColumnValues);
                if (readingCategoryItem != null)
                {
                    // A non-negative Inherits value sends resolution down the inheriting path with
                    // 0 as the first argument; a null or negative value takes the else branch.
                    if (readingCategoryItem["Inherits"] != null && (double)readingCategoryItem["Inherits"] >= 0)
                    {
                        InheritanceResolution.ResolveInheritance(
                            0,
                            ref readingCategoryItem,
                            readingCategoryItem["Inherits"].ToString(),
                            ref m_targetReadingCategoryColumnStates,
                            ref m_targetInheritedColumnValues);
                    }
                    else
                    {
                        // Without inheritance, the category's non-own, unlocked columns are
                        // blanked first so resolution starts from a clean set of inherited values.
                        ClearInheritedValues(readingCategoryItem);

                        // A null Inherits field is passed on as "-1", the same text a stored
                        // negative value would give when it is -1.
                        string inherits = readingCategoryItem["Inherits"] == null ? "-1" : readingCategoryItem["Inherits"].ToString();

                        InheritanceResolution.ResolveInheritance(
                            -1,
                            ref readingCategoryItem,
                            inherits,
                            ref m_targetReadingCategoryColumnStates,
                            ref m_targetInheritedColumnValues);
                    }

                    // The category's own column values, read before the merge overwrites selected
                    // entries of the resolved array.
                    notificationDefinitions = ((SPFieldMultiColumnValue)readingCategoryItem["rau_x0020_Reading_x0020_Category"]);

                    #region Merge inherited column values
                    // The loop runs once per ReadingCategoryFieldColumn name, so both arrays must
                    // have at least that many entries.
                    for (int columnIndex = 0; columnIndex < Enum.GetNames(typeof(serviceConsts.ReadingCategoryFieldColumn)).Length; columnIndex++)
                    {
                        bool inheritedValue, isLocked, isOwnData;
                        InheritanceResolution.GetColumnStates(
                            m_targetReadingCategoryColumnStates[columnIndex],
                            out inheritedValue,
                            out isLocked,
                            out isOwnData);

                        if (isOwnData || inheritedValue)
                        {
                            // For columns marked own data or inherited, the reading category's
                            // own value replaces what resolution produced; other columns keep the
                            // resolved value. The merged array then supplies every template row.
                            m_targetInheritedColumnValues[columnIndex] = notificationDefinitions[columnIndex];
                        }
                    }
                    // From here on notificationDefinitions and m_targetInheritedColumnValues are
                    // the same object.
                    notificationDefinitions = m_targetInheritedColumnValues;

                    #endregion
                    #region Set location IDs
                    // Both location IDs are looked up before any SQL is run, since the duplicate
                    // check and every template insert send them as parameters.
                    shadowListLocationId = ZenveraForSharePointWCFService.GetLocationId(
                        new Location(readingCategoryItem),
                        lfsWcfService.Database.DatabaseConnectionString,
                        ref rauLogger,
                        traceDetails);

                    targetItemLocationId = ZenveraForSharePointWCFService.GetLocationId(
                        new Location(targetList.Items.GetItemById(targetItem.ID)),
                        lfsWcfService.Database.DatabaseConnectionString,
                        ref rauLogger,
                        traceDetails);
                    #endregion

                    // Reset so that, if no cycle inserts a base template for this event, recipient
                    // resolution does not reuse the previous event's template ID.
                    emailTemplateId = -1;

                    #region Duplicate detection
                    // One named transaction on one connection wraps all template inserts for this
                    // version, started and ended with plain T-SQL text rather than a
                    // SqlTransaction object.
                    string sqlTransactionName = "DandN_INSERT";
                    using (SqlConnection conn = new SqlConnection(lfsWcfService.Database.DatabaseConnectionString))
                    {
                        // This connection is used for the duplicate check, the transaction
                        // statements and every template insert made by
                        // AddTemplatesForNotificationCycle.
                        conn.Open();
                        // proceed is set only at the end of each successful step, so a failed
                        // duplicate check or a failed BEGIN TRANSACTION stops everything after it.
                        bool proceed = false;
                        try
                        {
                            SqlCommand cmd = new SqlCommand("[dbo].[procDocumentSELECT]");
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.Parameters.AddWithValue("@ShadowListLocationId", shadowListLocationId);
                            cmd.Parameters.AddWithValue("@ShadowListItemUniqueId", readingCategoryItem.UniqueId.ToString());
                            cmd.Parameters.AddWithValue("@LocationId", targetItemLocationId);
                            cmd.Parameters.AddWithValue("@DocumentUniqueId", targetItem.UniqueId.ToString());
                            cmd.Parameters.AddWithValue("@DocumentVersion", targetItem.Version);
                            cmd.Parameters.AddWithValue("@DocumentVersionId", targetItem.VersionId);
                            cmd.Parameters.AddWithValue("@DocumentVersionIdDelta", targetItem.VersionIdDelta);
                            SqlParameter idParam = new SqlParameter("@Id", SqlDbType.Int);
                            idParam.Direction = ParameterDirection.Output;
                            cmd.Parameters.Add(idParam);

                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();


                            // A non-null @Id means a document row already exists for this
                            // category, location, document and version, so this version was
                            // already handled. Returning here still disposes the connection
                            // through the using block.
                            if (cmd.Parameters["@Id"].Value != DBNull.Value)
                            {
                                Diagnostics.TraceToDeveloper(" Exiting ItemUpdated event - Notification for version already actioned", 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);
                                return;
                            }
                            proceed = true;
                        }
                        catch (Exception exception)
                        {
                            // A failure here is logged and proceed stays false, so no transaction
                            // is started and no templates are written for this event.
                            string message2 = string.Format(" DEV Error occured executing: 'procDocumentSELECT' Exception: {0} {1}", exception.Message, exception.StackTrace);
                            Diagnostics.LogToOperations(message2, 3800, EventSeverity.Warning, ref rauLogger, traceDetails);
                        }

                        if (proceed)
                        {
                            proceed = false;
                            try
                            {
                                // Commands issued on this same connection after this point run
                                // inside the named transaction until the COMMIT below.
                                SqlCommand cmdCreateTransaction = new SqlCommand(String.Format("BEGIN TRANSACTION {0};", sqlTransactionName));
                                cmdCreateTransaction.CommandType = CommandType.Text;
                                cmdCreateTransaction.Connection = conn;
                                cmdCreateTransaction.ExecuteNonQuery();
                                proceed = true;
                            }
                            catch (Exception exception)
                            {
                                string message2 = string.Format(" DEV Error occured creating SQL Transaction named: {0} Exception: {1} {2}", sqlTransactionName, exception.Message, exception.StackTrace);
                                Diagnostics.LogToOperations(message2, 3800, EventSeverity.Warning, ref rauLogger, traceDetails);
                            }
                        }

                        if (proceed)
                        {
                            try
                            {
                                // Cycles run in a fixed order: the current acknowledgement column
                                // first, then the new acknowledgement column, then the survey
                                // column. Each call may overwrite emailTemplateId with its own
                                // base template.
                                AddTemplatesForNotificationCycle((int)serviceConsts.ReadingCategoryFieldColumn.NotifyAddressees, conn); // current acknowledgement

                                AddTemplatesForNotificationCycle((int)serviceConsts.ReadingCategoryFieldColumn.AcknowledgementAddressees, conn); // new acknowledgement

                                // The survey cycle runs only when the document has a survey ID
                                // above -1; with no survey nothing is added for that cycle.
                                if (targetItem.RauEnabledSurveyId > -1)
                                {
                                    AddTemplatesForNotificationCycle((int)serviceConsts.ReadingCategoryFieldColumn.SurveyAddressees, conn); // survey
                                }
                            }
                            catch (Exception exception)
                            {
                                // A failure in any cycle stops the later cycles for this event; it
                                // is logged and the commit below still runs.
                                Diagnostics.LogToOperations(exception, 3800, EventSeverity.Warning, ref rauLogger, traceDetails);
                            }

                            try
                            {
                                // The commit runs whether or not the template inserts threw, so
                                // rows written before an exception are kept. Errors from the
                                // commit itself are logged.
                                SqlCommand cmdCreateTransaction = new SqlCommand(String.Format("COMMIT TRANSACTION {0};", sqlTransactionName));
                                cmdCreateTransaction.CommandType = CommandType.Text;
                                cmdCreateTransaction.Connection = conn;
                                cmdCreateTransaction.ExecuteNonQuery();
                            }
                            catch (Exception exception)
                            {
                                Diagnostics.LogToOperations(exception, 3800, EventSeverity.Warning, ref rauLogger, traceDetails);
                            }

                            // Closed explicitly after the commit; the using block would also close
                            // it, including on the paths that skip the transaction.
                            conn.Close();
                        }
                    }
                    #endregion
                }
            }
            Diagnostics.TraceToDeveloper("--ItemCheckedIn()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }
        #endregion

        /// <summary>
        /// checks and resolves domain login if recipient is "domain\\user" style
        /// </summary>
        /// <param name="recipient">target user being checked and resolved</param>
        /// <param name="adClaimProvider">claim provider being used by rau to resolve claims</param>
        /// <param name="claimMgr">active directory provider being used to check claims</param>
        /// <param name="site">SPSite object holding login details to get logged in user details from</param>
        /// <param name="web">SPWeb object holding login details to get logged in user details from</param>
        /// <param name="userOrGroupName">holds the name of user/dl/security group for claims 
        /// or the name from recipent if it</param>
        /// <param name="recipientType">holds the the type of recipient, user/dl/security group for claims</param>
        public static void NormaliseRecipient(
            string recipient,
            SPActiveDirectoryClaimProvider adClaimProvider,
            SPClaimProviderManager claimMgr,
            SPSite site, SPWeb web,
            out string userOrGroupName,
            out int recipientType,
            ref RAULogger rauLogger)
        {
            // The directory lookups below run as the hosting process identity (the process token,
            // which HostingEnvironment.Impersonate also gives; Mono does not implement that one).
            using (var identity = WindowsIdentity.Impersonate(IntPtr.Zero))
            {
                // Defaults returned when nothing resolves: the name is the input text unchanged
                // and the type is -1.
                userOrGroupName = recipient;
                recipientType = -1;

                // if its a claims based login, decode it
                if (claimMgr != null && SPClaimProviderManager.IsEncodedClaim(recipient))
                {
                    // A claim that fails to decode is swallowed and leaves spClaim null, so the
                    // encoded text then falls through to the domain and SharePoint group checks
                    // below.
                    SPClaim spClaim = null;
                    try
                    {
                        spClaim = claimMgr.DecodeClaim(recipient);
                    }
                    catch { };

                    if (spClaim != null)
                    {
                        // Once a claim has been decoded the method always returns after this
                        // switch, even when the claim type is unsupported and the type stays -1.
                        switch (spClaim.ClaimType)
                        {
                            case "http://schemas.microsoft.com/sharepoint/2009/08/claims/userlogonname":
                                // A logon-name claim is taken as a single user, and its value
                                // becomes the name passed to EnsureUser later.
                                userOrGroupName = spClaim.Value;
                                recipientType = (int)serviceConsts.RecipientType.User;
                                break;

                            case "http://schemas.microsoft.com/ws/2008/06/identity/claims/groupsid":
                                // For a group SID claim only the first picker entity is used. Its
                                // EntityType picks distribution list (2) or security group (1);
                                // any other type, or no entity (a deleted group), keeps -1.
                                PickerEntity[] FoundEntity = adClaimProvider.Resolve(new Uri(site.Url), null, spClaim);
                                if (FoundEntity.Length == 0)
                                {
                                    break;
                                }
                                userOrGroupName = FoundEntity[0].DisplayText;
                                switch (FoundEntity[0].EntityType)
                                {
                                    case "DL":
                                        recipientType = (int)serviceConsts.RecipientType.DistList;
                                        break;
                                    case "SecGroup":
                                        recipientType = (int)serviceConsts.RecipientType.SecGroup;
                                        break;
                                    default:
                                        string errMsg = "Unsupported http://schemas.microsoft.com/ws/2008/06/identity/claims/groupsid type:" + FoundEntity[0].EntityType;
                                        Diagnostics.LogToOperations(errMsg, 3999, EventSeverity.Warning, ref rauLogger, traceDetails);
                                        break;
                                }
                                break;
                            default:
                                // Any other claim type is logged and left with type -1, so
                                // ScheduleNotifications schedules nothing for it.
                                string msg = "Unsupported ClaimType" + spClaim.ClaimType;
                                Diagnostics.LogToOperations(msg, 3999, EventSeverity.Warning, ref rauLogger, traceDetails);
                                break;
                        }
                        return; // I claim victory for the claim block
                    }
                }



                // domain\user style login
                if (recipient.Contains("\\"))
                {
                    // "DOMAIN\name" splits into the context name "DOMAIN" and the account "name";
                    // only the first two parts are used.
                    string[] nameParts = recipient.Split('\\');
                    PrincipalContext pContext = null;
                    try
                    {
                        // The name before the backslash is tried as a domain first and as a local
                        // machine if that fails; if both fail the error is logged, pContext stays
                        // null and the type remains -1.
                        pContext = new PrincipalContext(ContextType.Domain, nameParts[0]);
                    }
                    catch (Exception exc)
                    {
                        try
                        {
                            pContext = new PrincipalContext(ContextType.Machine, nameParts[0]);
                        }
                        catch (Exception exc2)
                        {
                            string message = String.Format("New PrincipleContext() has failed {0} {1} for user: {2}", exc.Message, exc2.Message, recipient);
                            Diagnostics.LogToOperations(exc, message, 3800, EventSeverity.Warning, ref rauLogger, traceDetails);
                        }
                    }

                    if (pContext != null)
                    {
                        // A user match is tried first, so a user and a group with the same name
                        // resolve to the user.
                        UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(pContext, nameParts[1]);
                        if (userPrincipal != null)
                        {
                            recipientType = (int)serviceConsts.RecipientType.User;
                            userPrincipal.Dispose();
                        }
                        else
                        {
                            // Groups are looked up by name; IsSecurityGroup then splits them into
                            // security groups and distribution lists. No user or group found
                            // leaves the type at -1.
                            GroupPrincipal groupPrincipal = GroupPrincipal.FindByIdentity(pContext, IdentityType.Name, nameParts[1]);
                            if (groupPrincipal != null)
                            {
                                if (groupPrincipal.IsSecurityGroup.Value)
                                {
                                    recipientType = (int)serviceConsts.RecipientType.SecGroup;
                                }
                                else
                                {
                                    recipientType = (int)serviceConsts.RecipientType.DistList;
                                }
                                groupPrincipal.Dispose();
                            }
                        }
                        pContext.Dispose();
                    }
                }
                else // must be an SPGroup
                {
                    // Any name without a backslash, such as "Approvers", is taken to be a
                    // SharePoint group name without checking that the group exists.
                    recipientType = (int)serviceConsts.RecipientType.SPGroup;
                }
            }
        }

        /// <summary>
        /// method to resolve notification information for a notification 
        /// cycle and add to EmailTemplates.
        /// we need to ensure that we only use data from the metadata and 
        /// that only one version of rows in DocumentVersions exists for
        /// metadata, but supports notification BusinessDescription updated 
        /// out side a rau cycle.
        /// </summary>
        /// <param name="addresseesColumn">used to calculate the offset into notificationDefinitions of the notification cycle being processed</param>
        /// <param name="sqlConnection">active database connection being reused through this process</param>
        private void AddTemplatesForNotificationCycle(int addresseesColumn, SqlConnection sqlConnection)
        {
            // addresseesColumn is the index of the cycle's recipients column, so fieldOffset moves the
            // new-acknowledgement layout onto the other blocks. 2 gives 0 (recipients 2, subject
            // 3, body 4), 20 gives 18 (20, 21, 22) and 24 gives 22 (24, 25, 26). The reminder
            // settings follow the same shift, so due-in-days is read from 7, 25 or 29.
            int fieldOffset = addresseesColumn - 2;
            // Filled from the base insert's @DocumentId output and passed to every child template
            // row.
            int documentId = -1;
            // Every due date in this call is measured from this one timestamp, so all rows of a
            // cycle share the same starting point.
            DateTime nextDueOn = DateTime.Now;

            // TryParse leaves 0 for empty or non-numeric text, so a missing due-in-days disables
            // the new acknowledgement and survey cycles and a missing duration disables reminders.
            int.TryParse(notificationDefinitions[7 + fieldOffset], out int reminderDueInDays);
            int.TryParse(notificationDefinitions[8 + fieldOffset], out int reminderDuration);
            int.TryParse(notificationDefinitions[9 + fieldOffset], out int reminderSteps);
            // bool.TryParse accepts only "True" or "False" (any case); anything else gives false,
            // so no overdue row is written.
            bool.TryParse(notificationDefinitions[16 + fieldOffset], out bool overdueNotifyAwarders);

            // The base row is final only when nothing else follows it: no reminders, no overdue
            // notice and no owner (column 18 empty). For example, duration 0, overdue false and a
            // blank owner give true.
            bool queueNotification = reminderDuration == 0 && !overdueNotifyAwarders && string.IsNullOrEmpty(notificationDefinitions[18]);

            using (SqlCommand cmd = new SqlCommand("[dbo].[procDocumentAndTemplateINSERT]"))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@ShadowListLocationId", shadowListLocationId);
                cmd.Parameters.AddWithValue("@ShadowListItemUniqueId", readingCategoryItem.UniqueId.ToString());
                cmd.Parameters.AddWithValue("@LocationId", targetItemLocationId);
                cmd.Parameters.AddWithValue("@DocumentUniqueId", targetItem.UniqueId.ToString());
                cmd.Parameters.AddWithValue("@DocumentVersion", targetItem.Version);
                cmd.Parameters.AddWithValue("@DocumentVersionId", targetItem.VersionId);
                cmd.Parameters.AddWithValue("@DocumentVersionIdDelta", targetItem.VersionIdDelta);
                cmd.Parameters.AddWithValue("@CurrentVersionsId", targetItem.CurrentVersionsId);
                cmd.Parameters.AddWithValue("@Published", targetItem.Modified);
                cmd.Parameters.AddWithValue("@Title", (targetItem.Title == null) ? "" : targetItem.Title);
                cmd.Parameters.AddWithValue("@Name", targetItem.Name);
                cmd.Parameters.AddWithValue("@BusinessDescription", notificationDefinitions[1]);

                bool validRowData = false;

                // current acknowledgement
                if (fieldOffset == 18 && bool.Parse(notificationDefinitions[6]))
                {
                    cmd.Parameters.AddWithValue("@rauEnabledSurveyId", -1);
                    cmd.Parameters.AddWithValue("@Owner", notificationDefinitions[18]);
                    cmd.Parameters.AddWithValue("@Body", notificationDefinitions[22]);
                    cmd.Parameters.AddWithValue("@Subject", notificationDefinitions[21]);
                    cmd.Parameters.AddWithValue("@Recipients", notificationDefinitions[20]);
                    cmd.Parameters.AddWithValue("@DueInDays", reminderDueInDays);
                    cmd.Parameters.AddWithValue("@DueOn", nextDueOn);
                    cmd.Parameters.AddWithValue("@Category", serviceConsts.EmailTemplateCategory.Notification);
                    // This cycle's base row is always marked final, and the child rows below are
                    // skipped for it because fieldOffset is 18.
                    queueNotification = true;
                    validRowData = true;
                }
                // new acknowledgement
                else if (fieldOffset == 0 && reminderDueInDays > 0)
                {
                    cmd.Parameters.AddWithValue("@rauEnabledSurveyId", -1);
                    cmd.Parameters.AddWithValue("@Owner", notificationDefinitions[18]);
                    cmd.Parameters.AddWithValue("@Body", notificationDefinitions[4]);
                    cmd.Parameters.AddWithValue("@Subject", notificationDefinitions[3]);
                    cmd.Parameters.AddWithValue("@Recipients", notificationDefinitions[2]);
                    cmd.Parameters.AddWithValue("@DueInDays", reminderDueInDays);
                    cmd.Parameters.AddWithValue("@DueOn", nextDueOn);
                    cmd.Parameters.AddWithValue("@Category", serviceConsts.EmailTemplateCategory.Notification);
                    validRowData = true;
                }
                // survey
                else if (fieldOffset == 22 && reminderDueInDays > 0)
                {
                    cmd.Parameters.AddWithValue("@rauEnabledSurveyId", targetItem.RauEnabledSurveyId);
                    cmd.Parameters.AddWithValue("@Owner", notificationDefinitions[18]);
                    cmd.Parameters.AddWithValue("@Body", notificationDefinitions[26]);
                    cmd.Parameters.AddWithValue("@Subject", notificationDefinitions[25]);
                    cmd.Parameters.AddWithValue("@Recipients", notificationDefinitions[24]);
                    cmd.Parameters.AddWithValue("@DueInDays", reminderDueInDays);
                    cmd.Parameters.AddWithValue("@DueOn", nextDueOn);
                    cmd.Parameters.AddWithValue("@Category", serviceConsts.EmailTemplateCategory.Survey);
                    validRowData = true;
                }

                // A cycle whose condition is not met writes nothing and also skips recipient
                // resolution, leaving emailTemplateId as the previous cycle set it.
                if (!validRowData) return;

                cmd.Parameters.AddWithValue("@Final", (queueNotification) ? 1 : 0);
                SqlParameter idParam = new SqlParameter("@Id", SqlDbType.Int);
                idParam.Direction = ParameterDirection.Output;
                cmd.Parameters.Add(idParam);

                SqlParameter documentIdParam = new SqlParameter("@DocumentId", SqlDbType.Int);
                documentIdParam.Direction = ParameterDirection.Output;
                cmd.Parameters.Add(documentIdParam);

                cmd.Connection = sqlConnection;
                // The (int) casts assume the procedure always sets both outputs; a DBNull output
                // would throw and end the remaining cycles through the caller's catch.
                cmd.ExecuteNonQuery();
                emailTemplateId = (int)cmd.Parameters["@Id"].Value;
                documentId = (int)cmd.Parameters["@DocumentId"].Value;
                Diagnostics.TraceToDeveloper(" Id:" + emailTemplateId.ToString() + " added to EmailTemplates Category:" + serviceConsts.EmailTemplateCategory.Notification.ToString() + " rauEnabledSurveyId: " + ((targetItem.RauEnabledSurveyId == -1) ? "null" : targetItem.RauEnabledSurveyId.ToString()), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);

                #region  Recurring acknowledgement notification
                // Reminder, overdue and owner summary rows are written only for the new
                // acknowledgement and survey cycles.
                if (fieldOffset != 18)
                {
                    // add "recurring notificaitons"
                    if (reminderDuration > 0)
                    {
                        double totalHours = reminderDuration;
                        // The interval is reminderDuration split evenly over reminderSteps, and it
                        // is applied as days: AddDays below uses it directly and the step at the
                        // end of the loop subtracts intervalHours * 24 hours, the same span.
                        double intervalHours = (reminderSteps > 1) ? (totalHours / reminderSteps) : totalHours;
                        DateTime dueDate = nextDueOn.AddDays(reminderDueInDays);
                        // The first reminder falls one interval before the due date. With
                        // due-in-days 10, duration 6 and 3 steps the interval is 2, so reminders
                        // are dated 8, 6 and 4 days from now with @DueInDays 2, 4 and 6. With 0
                        // steps no reminder is written.
                        DateTime due = nextDueOn.AddDays(reminderDueInDays - intervalHours);

                        for (int i = 0; i < reminderSteps; i++)
                        {
                            TimeSpan interval = dueDate - due;
                            // The reminder's @DueInDays is the number of days remaining from that
                            // reminder to the due date, not from now.
                            double dif = interval.TotalDays;

                            using (SqlCommand childCmd = new SqlCommand("[dbo].[procReminderOrOverdueTemplateINSERT]"))
                            {
                                childCmd.CommandType = CommandType.StoredProcedure;
                                childCmd.Parameters.AddWithValue("@basedEmailTemplateId", emailTemplateId);
                                childCmd.Parameters.AddWithValue("@DocumentId", documentId);
                                childCmd.Parameters.AddWithValue("@DocumentVersion", targetItem.Version);
                                childCmd.Parameters.AddWithValue("@DocumentVersionId", targetItem.VersionId);
                                childCmd.Parameters.AddWithValue("@DocumentVersionIdDelta", targetItem.VersionIdDelta);
                                childCmd.Parameters.AddWithValue("@CurrentVersionsId", targetItem.CurrentVersionsId);
                                childCmd.Parameters.AddWithValue("@Published", targetItem.Modified);
                                childCmd.Parameters.AddWithValue("@NotificationStatus", 1);
                                childCmd.Parameters.AddWithValue("@Owner", notificationDefinitions[18]);
                                childCmd.Parameters.AddWithValue("@BusinessDescription", notificationDefinitions[1]);
                                // Reminder subject and body come from columns 10 and 11 shifted by
                                // the cycle offset, and recipients are the same column as the base
                                // row's recipients.
                                childCmd.Parameters.AddWithValue("@Body", notificationDefinitions[11 + fieldOffset]);
                                childCmd.Parameters.AddWithValue("@Subject", notificationDefinitions[10 + fieldOffset]);
                                childCmd.Parameters.AddWithValue("@Recipients", notificationDefinitions[2 + fieldOffset]);
                                childCmd.Parameters.AddWithValue("@OverdueCC", string.Empty);
                                childCmd.Parameters.AddWithValue("@DueOn", due);
                                childCmd.Parameters.AddWithValue("@DueInDays", dif);
                                childCmd.Parameters.AddWithValue("@Category", (fieldOffset == 0) ? serviceConsts.EmailTemplateCategory.AckReminder : serviceConsts.EmailTemplateCategory.SurveyReminder);
                                // Reminder rows are never final, so they never mark the end of a
                                // cycle.
                                childCmd.Parameters.AddWithValue("@Final", 0);
                                SqlParameter idParam2 = new SqlParameter("@Id", SqlDbType.Int);
                                idParam2.Direction = ParameterDirection.Output;
                                childCmd.Parameters.Add(idParam2);

                                childCmd.Connection = sqlConnection;
                                childCmd.ExecuteNonQuery();
                                int acknowledgementId = (int)childCmd.Parameters["@Id"].Value;
                                Diagnostics.TraceToDeveloper(" Id:" + acknowledgementId.ToString() + " added to EmailTemplates Category:" + serviceConsts.EmailTemplateCategory.AckReminder.ToString() + " On:" + due.ToString(), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);

                                due = due.AddHours(intervalHours * 24 * -1);
                            }
                        }
                    }
                    #endregion


                    #region Overdue notifications
                    // any OverdueCC provided
                    if (overdueNotifyAwarders)
                    {
                        // The overdue row is dated on the due date itself with zero days
                        // remaining.
                        DateTime due = nextDueOn.AddDays(reminderDueInDays);
                        using (SqlCommand childCmd = new SqlCommand("[dbo].[procReminderOrOverdueTemplateINSERT]"))
                        {
                            childCmd.CommandType = CommandType.StoredProcedure;
                            childCmd.Parameters.AddWithValue("@basedEmailTemplateId", emailTemplateId);
                            childCmd.Parameters.AddWithValue("@DocumentId", documentId);
                            childCmd.Parameters.AddWithValue("@DocumentVersion", targetItem.Version);
                            childCmd.Parameters.AddWithValue("@DocumentVersionId", targetItem.VersionId);
                            childCmd.Parameters.AddWithValue("@DocumentVersionIdDelta", targetItem.VersionIdDelta);
                            childCmd.Parameters.AddWithValue("@CurrentVersionsId", targetItem.CurrentVersionsId);
                            childCmd.Parameters.AddWithValue("@Published", targetItem.Modified);
                            childCmd.Parameters.AddWithValue("@NotificationStatus", 1);
                            childCmd.Parameters.AddWithValue("@Owner", notificationDefinitions[18]);
                            childCmd.Parameters.AddWithValue("@BusinessDescription", notificationDefinitions[1]);
                            childCmd.Parameters.AddWithValue("@Body", notificationDefinitions[14 + fieldOffset]);
                            childCmd.Parameters.AddWithValue("@Subject", notificationDefinitions[13 + fieldOffset]);
                            childCmd.Parameters.AddWithValue("@Recipients", notificationDefinitions[2 + fieldOffset]);
                            // The extra CC addresses come from column 17 shifted by the cycle
                            // offset.
                            childCmd.Parameters.AddWithValue("@OverdueCC", notificationDefinitions[17 + fieldOffset]);
                            childCmd.Parameters.AddWithValue("@DueOn", due);
                            childCmd.Parameters.AddWithValue("@DueInDays", 0);
                            childCmd.Parameters.AddWithValue("@Category", (fieldOffset == 0) ? serviceConsts.EmailTemplateCategory.AckOverDue : serviceConsts.EmailTemplateCategory.SurveyOverDue);
                            // This block is reached only with overdueNotifyAwarders true, which
                            // makes queueNotification false for these two cycles, so @Final is 0
                            // here.
                            childCmd.Parameters.AddWithValue("@Final", (queueNotification) ? 1 : 0);
                            SqlParameter idParam2 = new SqlParameter("@Id", SqlDbType.Int);
                            idParam2.Direction = ParameterDirection.Output;
                            childCmd.Parameters.Add(idParam2);

                            childCmd.Connection = sqlConnection;
                            childCmd.ExecuteNonQuery();
                            int acknowledgementId = (int)childCmd.Parameters["@Id"].Value;
                            Diagnostics.TraceToDeveloper(" Id:" + acknowledgementId.ToString() + " added to EmailTemplates Category:" + serviceConsts.EmailTemplateCategory.AckOverDue.ToString() + " On:" + due.ToString(), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);
                        }
                    }
                    #endregion

                    #region Send Summary of recipients to Owner
                    // The owner summary is written when column 18 holds owner SIDs; it is
                    // addressed to those SIDs and uses the cycle's own subject with an empty body.
                    if (string.IsNullOrEmpty(notificationDefinitions[18]) == false)
                    {
                        DateTime due = nextDueOn.AddDays(reminderDueInDays);
                        using (SqlCommand childCmd = new SqlCommand("[dbo].[procReminderOrOverdueTemplateINSERT]"))
                        {
                            childCmd.CommandType = CommandType.StoredProcedure;
                            childCmd.Parameters.AddWithValue("@basedEmailTemplateId", emailTemplateId);
                            childCmd.Parameters.AddWithValue("@DocumentId", documentId);
                            childCmd.Parameters.AddWithValue("@DocumentVersion", targetItem.Version);
                            childCmd.Parameters.AddWithValue("@DocumentVersionId", targetItem.VersionId);
                            childCmd.Parameters.AddWithValue("@DocumentVersionIdDelta", targetItem.VersionIdDelta);
                            childCmd.Parameters.AddWithValue("@CurrentVersionsId", targetItem.CurrentVersionsId);
                            childCmd.Parameters.AddWithValue("@Published", targetItem.Modified);
                            childCmd.Parameters.AddWithValue("@NotificationStatus", 1);
                            childCmd.Parameters.AddWithValue("@Owner", notificationDefinitions[18]);
                            childCmd.Parameters.AddWithValue("@BusinessDescription", notificationDefinitions[1]);
                            childCmd.Parameters.AddWithValue("@Body", string.Empty);
                            childCmd.Parameters.AddWithValue("@Subject", notificationDefinitions[3 + fieldOffset]);
                            childCmd.Parameters.AddWithValue("@Recipients", notificationDefinitions[18]);
                            childCmd.Parameters.AddWithValue("@OverdueCC", string.Empty);
                            childCmd.Parameters.AddWithValue("@DueOn", due);
                            childCmd.Parameters.AddWithValue("@DueInDays", 0);
                            childCmd.Parameters.AddWithValue("@Category", (fieldOffset == 0) ? serviceConsts.EmailTemplateCategory.AckOwnerSummary : serviceConsts.EmailTemplateCategory.SurveyOwnerSummary);
                            childCmd.Parameters.AddWithValue("@Final", 1); // first message should always be queued
                            SqlParameter idParam2 = new SqlParameter("@Id", SqlDbType.Int);
                            idParam2.Direction = ParameterDirection.Output;
                            childCmd.Parameters.Add(idParam2);

                            childCmd.Connection = sqlConnection;
                            childCmd.ExecuteNonQuery();
                            int acknowledgementId = (int)childCmd.Parameters["@Id"].Value;
                            Diagnostics.TraceToDeveloper(" Id:" + acknowledgementId.ToString() + " added to EmailTemplates Category:" + serviceConsts.EmailTemplateCategory.AckOwnerSummary.ToString() + " On:" + due.ToString(), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);

                            // The target item's location is read back to get the site and web in
                            // which the owner accounts are ensured.
                            Location location = DatabaseHelpers.GetLocation(
                            new Guid(targetItemLocationId),
                            lfsWcfService,
                            ref rauLogger);

                            #region create owner notification - sends a copy of the email to the owner
                            int ownerEmailTemplateId = acknowledgementId;
                            // Owner SIDs are turned into accounts and also kept as raw SIDs;
                            // ScheduleNotifications pairs the two arrays by index. The summary row
                            // is scheduled directly, not through the recipient resolution below.
                            string[] accounts = GetAccountsForSIDS(notificationDefinitions[18], readingCategoryItem.ParentList.ParentWeb.Site, ref rauLogger, traceDetails).Split(',');
                            string[] sids = notificationDefinitions[18].Split(',');

                            ScheduleNotifications(ownerEmailTemplateId, accounts, sids, location.SiteId, location.WebId);
                            #endregion

                        }
                    }
                }
                #endregion


                #region recipients resolution
                // Errors while resolving or scheduling recipients are logged here and not
                // rethrown, so the next cycle and the commit still run.
                try
                {
                    using (SqlCommand cmd2 = new SqlCommand("[dbo].[procRecipientResolutionSELECT]"))
                    {
                        cmd2.CommandType = CommandType.StoredProcedure;
                        cmd2.Connection = sqlConnection;
                        // Rows returned for the base template each carry a template Id,
                        // comma-separated recipient SIDs and the site and web in which to ensure
                        // the users.
                        cmd2.Parameters.AddWithValue("@EmailTemplateId", emailTemplateId);

                        using (var reader = cmd2.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    int recipientEmailTemplateId = (int)reader[reader.GetOrdinal("Id")];
                                    // The recipients text is resolved to accounts and split
                                    // alongside the raw SIDs, giving two arrays matched by index
                                    // for ScheduleNotifications.
                                    string[] accounts = GetAccountsForSIDS((string)reader[reader.GetOrdinal("Recipients")], readingCategoryItem.ParentList.ParentWeb.Site, ref rauLogger, traceDetails).Split(',');
                                    string[] sids = ((string)reader[reader.GetOrdinal("Recipients")]).Split(',');

                                    // ScheduleNotification and UpdateOrAddUser open their own
                                    // connections, so the notification and user rows are written
                                    // outside the named transaction on sqlConnection and are not
                                    // part of its commit.
                                    ScheduleNotifications(recipientEmailTemplateId, accounts, sids, (Guid)reader[reader.GetOrdinal("SiteId")], (Guid)reader[reader.GetOrdinal("WebId")]);
                                }

                                reader.Close();
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    Diagnostics.LogToOperations(exception, 3800, EventSeverity.Warning, ref rauLogger, traceDetails);
                }
                #endregion
            }
        }

        #region  GetDistributionListMembers()
        /// <summary>
        /// Get members of distributions lists for queuing notification emails.
        /// </summary>
        internal static string[] GetDistributionListMembers(string dlName, string dlSID, bool verboseTracingEnabled, ZenveraForSharePointWCFService lfsWcfService, ref RAULogger rauLogger)
        {
            // dlName must be "DOMAIN\name": the fallback reads nameParts[1], which throws when
            // there is no backslash. ScheduleNotifications passes the raw recipient text here.
            string[] nameParts = dlName.Split('\\');
            string[] ret = DatabaseHelpers.GetDistributionListMembersFromDatabase(dlSID, lfsWcfService);

            // Members already stored in the database are used as they are; only an empty result
            // falls back to reading the list and its members through UsersGroupsAndAudiencesJob.
            if (ret.Length > 0)
            {
                return ret;
            }

            return UsersGroupsAndAudiencesJob.SetupADSecurityGroupOrDistributionListAndMembers(
                nameParts[0],
                nameParts[1],
                verboseTracingEnabled,
                lfsWcfService,
                ref rauLogger,
                traceDetails);
        }
        /// <summary>
        /// Returns member accounts of a SharePoint group, reading stored members first and falling
        /// back to UsersGroupsAndAudiencesJob.SetupSPGroupAndMembers when the database returns
        /// none.
        /// </summary>
        private string[] GetSPGroupMembers(SPSite site, SPWeb web, string spGroupName)
        {
            string[] ret = DatabaseHelpers.GetSPGroupMembersFromDatabase(site, spGroupName, 1, lfsWcfService, ref rauLogger, traceDetails);

            if (ret.Length > 0)
            {
                return ret;
            }

            return UsersGroupsAndAudiencesJob.SetupSPGroupAndMembers(
                site,
                web,
                spGroupName,
                VerboseTracingEnabled,
                lfsWcfService,
                ref rauLogger,
                this.GetType());
        }
        #endregion

        #region UpdateUser
        /// <summary>
        /// Records or refreshes a user row for the given SID through procUpdateOrAddUserINSERT. An
        /// empty SID is logged and thrown. The directory lookups run before the try, so a failure
        /// to create the context or find the principal reaches the caller; failures after that are
        /// logged and swallowed.
        /// </summary>
        internal static void UpdateOrAddUser(SPWeb web, SPUser user, string sid, string databaseConnectionString, ref RAULogger rauLogger, TraceDetails traceDetails)
        {
            if (string.IsNullOrEmpty(sid))
            {
                ArgumentNullException nullSid = new ArgumentNullException("UpdateOrAddUser() null sid");
                Diagnostics.LogToOperations(nullSid, 3801, EventSeverity.Warning, ref rauLogger, traceDetails);
                throw nullSid;
            }

            // The domain part of the user's login (taken after GetClaimFreeLoginName) names the
            // directory context; the principal is then found by SID, not by name.
            string[] nameParts = UsersGroupsAndAudiencesJob.GetClaimFreeLoginName(user.LoginName).Split('\\');

            using (PrincipalContext pContext = new PrincipalContext(ContextType.Domain, nameParts[0]))
            using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(pContext, IdentityType.Sid, sid))
            {
                try
                {
                    using (SqlConnection conn = new SqlConnection(databaseConnectionString))
                    {
                        conn.Open();
                        using (SqlCommand cmd = new SqlCommand("[dbo].[procUpdateOrAddUserINSERT]"))
                        {
                            string userName = user.Name;
                            // A name such as "DOMAIN\name" is stored as "name"; a name without a
                            // backslash is stored unchanged.
                            if (userName.Contains(@"\")) userName = userName.Split(@"\".ToCharArray())[1];
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.Parameters.AddWithValue("@Name", userName);
                            cmd.Parameters.AddWithValue("@SID", sid);
                            // The directory email is preferred; the SharePoint email is used when
                            // the principal is not found or has no address.
                            cmd.Parameters.AddWithValue("@Email", (userPrincipal == null || userPrincipal.EmailAddress == null) ? user.Email : userPrincipal.EmailAddress);
                            cmd.Parameters.AddWithValue("@LoginName", UsersGroupsAndAudiencesJob.GetClaimFreeLoginName(user.LoginName));
                            // The account counts as enabled only when the principal was found and
                            // its Enabled flag is true; a user missing from the directory is
                            // stored as disabled.
                            cmd.Parameters.AddWithValue("@AccountEnabled", ((userPrincipal != null) && userPrincipal.Enabled.Value ? 1 : 0));
                            string msg = string.Format("[dbo].[procUpdateOrAddUserINSERT] User Name={0}, Sid={1}, Email={2}, LoginName={3}, Enanbled={4}",
                                userName, sid, user.Email, user.LoginName, (userPrincipal == null) ? "False" : (userPrincipal.Enabled.Value ? "True" : "False"));
                            Diagnostics.TraceToDeveloper(msg, 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);

                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception exception)
                {
                    string message = string.Format("UpdateOrAddUser({0},{1},{2})", web.Url, user.LoginName, sid);
                    Diagnostics.LogToOperations(exception, message, 3800, EventSeverity.Warning, ref rauLogger, traceDetails);
                }
            }
        }
        #endregion

        #region ScheduleNotifications
        /// <summary>
        /// Ensure recipients list is translated into distinct account logins
        /// single SPUser members of groups added to recipients 
        /// send notifications to SNQ subsystem creating users as required.
        /// </summary>
        internal void ScheduleNotifications(int emailTemplateId, string[] recipients, string[] recipientSids, Guid siteId, Guid webId)
        {
            using (SPSite site = new SPSite(siteId))
            {
                using (SPWeb web = site.OpenWeb(webId))
                {
                    // Initialize object for resolving claims
                    SPClaimProviderManager claimMgr = SPClaimProviderManager.Local;
                    SPActiveDirectoryClaimProvider adClaimProvider = null;
                    if (claimMgr != null)
                    {
                        adClaimProvider = new SPActiveDirectoryClaimProvider("rau");
                    }


                    // SIDs already scheduled in this call; a user appearing directly and again
                    // through a group gets only one notification for this template. Duplicates
                    // across separate calls are not tracked here.
                    List<string> processedRecipients = new List<string>();

                    int index = -1;
                    foreach (string recipient in recipients)
                    {
                        index++;
                        // An account that did not resolve is left empty in its place.
                        if (string.IsNullOrEmpty(recipient))
                        {
                            continue;
                        }
                        string userOrGroupName = null;
                        int recipientType = -1;

                        // Normalize user name (convert claims to domain\user or sharepoint group name)  
                        NormaliseRecipient(recipient, adClaimProvider, claimMgr, site, web, out userOrGroupName, out recipientType, ref rauLogger);

                        string[] accounts = null;

                        switch (recipientType)
                        {
                            case (int)serviceConsts.RecipientType.User:  // single user is easy
                                // EnsureUser resolves the name to a SharePoint user in this web;
                                // when SharePoint has no SID for it, the SID is translated from
                                // the account name by GetSid.
                                SPUser user = web.EnsureUser(userOrGroupName);
                                string userSID = user.Sid;
                                if (string.IsNullOrEmpty(user.Sid)) userSID = GetSid(userOrGroupName);
                                if (processedRecipients.Contains(userSID) == false)
                                {
                                    processedRecipients.Add(userSID);
                                    UpdateOrAddUser(web, user, userSID, lfsWcfService.GetServiceApplicationDatabaseConnectionString(), ref rauLogger, traceDetails);
                                    ScheduleNotification(emailTemplateId, userSID);
                                    string msg1 = string.Format(" Notification scheduled To: {0} {1} {2}", user.Name, user.LoginName, user.Email);
                                    Diagnostics.TraceToDeveloper(msg1, 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
                                }
                                break;
                            case (int)serviceConsts.RecipientType.SecGroup: // group type security = same as people picker

                                // Security group and distribution list members are looked up by
                                // the recipient's SID from the parallel array; SharePoint groups
                                // by name.
                                accounts = DatabaseHelpers.GetSecurityGroupMembers(
                                    userOrGroupName,
                                    recipientSids[index],
                                    VerboseTracingEnabled,
                                    lfsWcfService,
                                    ref rauLogger,
                                    traceDetails);
                                break;
                            case (int)serviceConsts.RecipientType.DistList: // if its a distribution list
                                accounts = GetDistributionListMembers(
                                    recipient,
                                    recipientSids[index],
                                    VerboseTracingEnabled,
                                    lfsWcfService,
                                    ref rauLogger);
                                break;
                            case (int)serviceConsts.RecipientType.SPGroup: // sharepoint group
                                accounts = GetSPGroupMembers(
                                    site,
                                    web,
                                    userOrGroupName);
                                break;
                        }

                        // Only recipients that resolved to a positive type reach the member loop;
                        // an unresolved recipient keeps -1 and is skipped.
                        if (recipientType > 0)
                        {
                            foreach (string account in accounts)
                            {
                                // Set before each EnsureUser, since ensuring a member may add a
                                // user to the web.
                                web.AllowUnsafeUpdates = true;
                                SPUser user = web.EnsureUser(account);
                                string userSID = user.Sid;
                                if (string.IsNullOrEmpty(user.Sid)) userSID = GetSid(account);
                                if (!processedRecipients.Contains(userSID))
                                {
                                    processedRecipients.Add(userSID);
                                    UpdateOrAddUser(web, user, userSID, lfsWcfService.GetServiceApplicationDatabaseConnectionString(), ref rauLogger, traceDetails);
                                    ScheduleNotification(emailTemplateId, userSID);
                                    string msg1 = string.Format(" Notification scheduled To: {0} {1} {2}", user.Name, user.LoginName, user.Email);
                                    Diagnostics.TraceToDeveloper(msg1, 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Inserts one notification row linking a template to a user SID on a new connection.
        /// Failures are logged and swallowed, so one failed insert does not stop the other
        /// recipients.
        /// </summary>
        internal void ScheduleNotification(int emailTemplateId, string userSid)
        {
            Diagnostics.TraceToDeveloper(String.Format("+-ScheduleNotification procNotificationINSERT emailTeplateId: {0} SID: {1}",
                emailTemplateId.ToString(),
                userSid), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);

            try
            {
                using (SqlConnection conn = new SqlConnection(lfsWcfService.Database.DatabaseConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("[dbo].[procNotificationINSERT]"))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@EmailTemplateId", emailTemplateId);
                        cmd.Parameters.AddWithValue("@SID", userSid);

                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception exception)
            {
                string message = string.Format("ScheduleNotification({0},{1})", emailTemplateId.ToString(), userSid);
                Diagnostics.LogToOperations(exception, message, 3800, EventSeverity.Warning, ref rauLogger, traceDetails);
            }
        }
        #endregion



        #region ClearInheritedValues()
        /// <summary>
        /// This blanks the category's own values for columns that are neither own data nor
        /// locked, and clears their state flags. Numbers become "0"; True, False and an empty div
        /// are kept; any other text becomes a single space.
        /// </summary>
        private void ClearInheritedValues(SPListItem target)
        {
            // A category without its reading category field is treated as an error and thrown to
            // the caller.
            if (target["rau_x0020_Reading_x0020_Category"] == null)
            {
                throw new ArgumentNullException("rau_x0020_Reading_x0020_Category");
            }

            SPFieldMultiColumnValue rowValues = (SPFieldMultiColumnValue)target["rau_x0020_Reading_x0020_Category"];

            if (m_targetReadingCategoryColumnStates == null)
            {
                // Column states are read from the item only if no earlier step has filled them.
                InitialiseColumnStatesAndInheritedValues(ref target);
            }

            // The inherited values are always replaced with a new empty array here, so inheritance
            // resolution that follows starts from nothing.
            m_targetInheritedColumnValues = new SPFieldMultiColumnValue(Enum.GetNames(typeof(serviceConsts.ReadingCategoryFieldColumn)).Length);

            for (int index = 0; index < rowValues.Count; index++)
            {
                bool inheritedValue;
                bool isLocked;
                bool isOwnData;

                InheritanceResolution.GetColumnStates(
                    m_targetReadingCategoryColumnStates[index],
                    out inheritedValue,
                    out isLocked,
                    out isOwnData);

                // Only columns that are neither own data nor locked are touched. For example "12"
                // becomes "0", "abc" becomes " ", "<div></div>" in any case is kept, and "True" is
                // kept but "true" becomes " " because that comparison is case-sensitive.
                if (isOwnData == false && isLocked == false)
                {
                    int ignore = 0;
                    if (int.TryParse(rowValues[index], out ignore))
                    {
                        rowValues[index] = "0";
                    }
                    else if (rowValues[index].ToUpper() != "<DIV></DIV>" && rowValues[index] != "False" && rowValues[index] != "True")
                    {
                        rowValues[index] = " ";
                    }

                    // Cleared columns lose all three flags, so the merge in ItemCheckedIn will not
                    // copy the category's own value back for them.
                    m_targetReadingCategoryColumnStates[index] = InheritanceResolution.SetColumnStates(false, false, false);
                }
            }
        }
        /// <summary>
        /// Fills each of the two column fields only when it is null, so calling it again never
        /// discards existing states or values.
        /// </summary>
        private void InitialiseColumnStatesAndInheritedValues(ref SPListItem target)
        {
            if (m_targetReadingCategoryColumnStates == null)
            {
                m_targetReadingCategoryColumnStates = InheritanceResolution.GetReadingCategoryColumnStates((SPFieldMultiColumnValue)target["rau_x0020_Reading_x0020_Category"]);
            }

            if (m_targetInheritedColumnValues == null)
            {
                m_targetInheritedColumnValues = new SPFieldMultiColumnValue(Enum.GetNames(typeof(serviceConsts.ReadingCategoryFieldColumn)).Length);
            }
        }
        #endregion

        #region GetSID() and GetAccountsForSIDS()
        /// <summary>
        /// Translates a login to its Windows SID text. The claim-free login is split at the first
        /// backslash, so "DOMAIN\name" becomes NTAccount("DOMAIN", "name"). A login without a
        /// backslash makes Substring throw, and that and translation failures reach the caller.
        /// </summary>
        public static string GetSid(string strLogin)
        {
            strLogin = UsersGroupsAndAudiencesJob.GetClaimFreeLoginName(strLogin);
            try
            {
                int pos = strLogin.IndexOf('\\');
                NTAccount acct = new NTAccount(strLogin.Substring(0, pos), strLogin.Substring(pos + 1));
                SecurityIdentifier sid = acct.Translate(typeof(SecurityIdentifier)) as SecurityIdentifier;
                return sid.Value;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Turns comma-separated SIDs or SharePoint group IDs into account or group names, one
        /// entry per input. Input already containing a backslash is treated as account names and
        /// returned unchanged, and blank input returns an empty string. By default the result is
        /// comma-joined; with showUserAccountNames it is a ", "-joined list of display names.
        /// </summary>
        public static string GetAccountsForSIDS(string csSids, SPSite site, ref RAULogger rauLogger, TraceDetails traceDetails, bool showUserAccountNames = false)
        {
            if (csSids.Contains(@"\")) return csSids;


            if (string.IsNullOrEmpty(csSids.Trim())) return csSids.Trim();

            // Empty entries between commas are dropped, so "S-1,,S-2" yields two entries.
            string[] sids = csSids.Split(new string[] { ","
            }, StringSplitOptions.RemoveEmptyEntries);

            List<string> accounts = new List<string>(sids.Length);
            foreach (string sid in sids)
            {
                // Windows SIDs resolve to an account. An entry that fails is traced and kept as an
                // empty entry, so each account stays at the index of its SID.
                if (sid.StartsWith("S-"))
                {
                    // The SID text is converted to its binary form because
                    // PeopleEditor.GetAccountFromSid takes bytes.
                    SecurityIdentifier securityidentifier = new SecurityIdentifier(sid);
                    byte[] abSid = new byte[securityidentifier.BinaryLength];

                    securityidentifier.GetBinaryForm(abSid, 0);
                    try
                    {
                        accounts.Add(PeopleEditor.GetAccountFromSid(abSid));
                    }
                    catch (Exception exception)
                    {
                        Diagnostics.TraceToDeveloper(string.Format(" GetAccountsForSIDS() Error getting SID's account SID: {0} Exception: {1}", sid, exception.Message),
                            0, TraceSeverity.Medium, ref rauLogger, traceDetails);
                        accounts.Add(string.Empty);
                    }
                }
                else // spgroup
                {
                    try
                    {
                        // Other entries are SharePoint group IDs, and only the text before the
                        // first '-' is parsed, so "12-x" is group 12. Non-numeric entries throw,
                        // are traced, and are kept empty.
                        SPGroup g = site.RootWeb.Groups.GetByID(int.Parse(sid.Contains("-") ? sid.Substring(0, sid.IndexOf("-")) : sid));
                        accounts.Add(g.Name);
                    }
                    catch (Exception exception)
                    {
                        Diagnostics.TraceToDeveloper(string.Format(" GetAccountsForSIDS() Error finding SPGroup for rau SID: {0} Exception: {1}", sid, exception.Message),
                            0, TraceSeverity.Medium, ref rauLogger, traceDetails);
                        accounts.Add(string.Empty);
                    }
                }
            }

            // Display mode: each entry is ensured as a user in the root web; a user who is not a
            // domain group contributes its display name, anything else contributes the trimmed
            // entry text.
            if (showUserAccountNames)
            {
                string accountNames = "";
                foreach (string entry in accounts)
                {
                    if (accountNames.Length > 0)
                    {
                        accountNames += ", ";
                    }
                    try
                    {
                        site.RootWeb.AllowUnsafeUpdates = true;
                        SPUser user = site.RootWeb.EnsureUser(entry);
                        if (user != null && !user.IsDomainGroup)
                        {
                            accountNames += user.Name;
                            continue;
                        }
                    }
                    catch (SPException ex)
                    {
                        // SPExceptions are swallowed either way; only those whose error code
                        // differs from the one compared here are traced. Other exception types are
                        // not caught and reach the caller.
                        if ((ex).ErrorCode != (-2146232832))
                        {
                            Diagnostics.TraceToDeveloper(string.Format("DEV GetAccountsForSIDs Unexpected exception caught but ignored: {0} ", ex.Message),
                            0, TraceSeverity.Medium, ref rauLogger, traceDetails);
                        }
                    }
                    accountNames += entry.Trim();
                }
                return accountNames;
            }
            else
            {
                // Entries keep their positions, so a failed second SID of two gives "DOMAIN\name,"
                // with a trailing empty entry.
                return string.Join(",", accounts.ToArray());
            }
        }
        #endregion
    }
}
