/*
 * Handles item events for document libraries. Before-events (adding, checking in, checking out,
 * deleting, updating) first call CheckSiteCollectionID, which cancels the operation with an error
 * when the service client's HelloWorld call fails, when a shadow-tagged library's stored site
 * identity no longer matches the site, or when a library's stored list ID no longer matches the
 * list. Check-in also calls CheckSurveyAssociation, which blocks check-in or publishing when the
 * document's reading category needs a questionnaire and SurveyIsAssigned finds none in the service
 * database. After-events on libraries carrying RAU_OwningShadowList queue an event record through
 * the service client. Each handler is bracketed by ++ and -- trace lines.
 */
using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;

using System.Collections.Generic;
using Microsoft.SharePoint.WebControls;
using System.Data.SqlClient;
using System.Data;

using Microsoft.SharePoint.Administration;
using Zenvera.Service.Administration;
using Zenvera.Service.TimerJobs;

namespace Zenvera.Service.EventReceivers
{
    /// <summary>
    /// One receiver class serves both kinds of event: the -ing handlers can stop an operation
    /// through properties.Cancel, while the -ed handlers run after the change and only report it to
    /// the service.
    /// </summary>
    public class Documents : SPItemEventReceiver
    {
        /// <summary>
        /// Set by InitialiseDiagnostics in the constructor and passed by ref to every trace and log
        /// call in this class.
        /// </summary>
        private RAULogger rauLogger;
        /// <summary>
        /// Filled through ref by LocateReadingCategory.IsDocumentTargeted during
        /// CheckSurveyAssociation; no other code in this file reads it.
        /// </summary>
        private SPFieldMultiColumnValue m_targetReadingCategoryColumnStates;
        private SPFieldMultiColumnValue m_targetInheritedColumnValues;
        private bool currentUserIsOwner;
        /// <summary>
        /// Starts false. CheckSurveyAssociation assigns it only when the category's column value
        /// parses as an integer, and then reads it to decide whether check-in must be cancelled.
        /// </summary>
        private bool requiresSurveyForQuestionnaire;

        /// <summary>
        /// Static, so it is shared by every receiver instance; the constructor passes it by ref so
        /// the helper's assignment is seen by all later instances.
        /// </summary>
        public static TraceDetails traceDetails = null;

        public Documents()
        {
            // _lock and traceDetails are static and passed by ref, so the helper can set up shared
            // diagnostics once for all instances; rauLogger is per instance.
            Service.Helpers.ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);
        }

        // A lock used to prevent multiple identical message registrations.
        private static object _lock = new object();




        /// <summary>
        /// Prevent actions on libraries claiming to have a relationship with the service application when the site collection ID has changed.
        /// Has to be done for add/update/delete/check-in/check-out.
        /// </summary>
        /// <param name="properties"></param>
        public static void CheckSiteCollectionID(ref SPItemEventProperties properties)
        {
            // Ensure access to the service application's API functions.
            ZenveraForSharePointServiceClient c = new ZenveraForSharePointServiceClient();

            // Stays null while the probe call succeeds; any exception text placed here triggers
            // the cancellation below.
            String message = null;

            try
            {
                if (c != null)
                {
                    // A cheap round trip to the service application; if it throws, the exception
                    // message becomes part of the text the user sees.
                    c.HelloWorld();
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }

            // Cancelling here returns at once, so the library checks below never run against an
            // unreachable service.
            if (c == null || !String.IsNullOrEmpty(message))
            {
                // We need this test before the nulls bite back and generate inexplicable error messages.
                String s = "STOP:\n\nThe Lēgeris service application is not available because:\n\n";

                if (c == null)
                {
                    s += " (ZenveraServiceApplicationProxy == null)\n\n";
                }

                // The exception text follows the fixed header, so the user sees the reason the
                // service call failed.
                s += message;

                properties.Cancel = true;
                properties.ErrorMessage = s;
                // CancelWithError together with ErrorMessage is what makes the platform stop the
                // operation and show this text.
                properties.Status = SPEventReceiverStatus.CancelWithError;

                return;
            }


            // Without a list there are no root-folder properties to check, so the event is allowed
            // to proceed.
            if (properties.List == null)
            {
                return;
            }


            // Check for shadow libraries

            if (properties.List.RootFolder.Properties.ContainsKey(serviceConsts.RAUProperties.RAU_OwningShadowList.ToString()) ||
                 properties.List.RootFolder.Properties.ContainsKey(serviceConsts.RAUProperties.RAU_ListsShadowed.ToString()))
            {
                // Compare the site collection GUID used to tag this library when last saved against the current site collection GUID.
                
                SPWeb rootWeb = properties.Web.Site.RootWeb;
                // If the root web was never tagged with a site identity, no comparison is made and
                // the operation proceeds.
                if (rootWeb.AllProperties.ContainsKey(serviceConsts.RAUProperties.RAU_SiteIdentity.ToString()))
                {
                    // The stored value is split on ';' and only its first token is compared as a
                    // string with properties.SiteId.ToString(). That token must therefore be in
                    // the same Guid text format (lowercase with hyphens) or every event on the
                    // library is cancelled.
                    string[] siteIdentityTokens = ((string)rootWeb.AllProperties[serviceConsts.RAUProperties.RAU_SiteIdentity.ToString()]).Split(';');

                    if (siteIdentityTokens[0] != properties.SiteId.ToString())
                    {
                        String s = "STOP:\n\nLēgeris is active for this library but the site collection's ID has changed ";
                        s += "resulting in a loss of fidelity with data in the Lēgeris service application database.\n\n";
                        s += "The most likely cause is a site collection restore when a content database restore was required.";

                        properties.Cancel = true;
                        properties.ErrorMessage = s;
                        properties.Status = SPEventReceiverStatus.CancelWithError;
                    }
                }
            }


            // Check for non-shadow libraries

            if (properties.List.RootFolder.Properties.ContainsKey(serviceConsts.RAUProperties.RAU_IDWhenEnabled.ToString()))
            {
                // The stored property value is compared with Equals against the list ID's string
                // form, so it must be stored as a string. This check runs even when the shadow
                // check above failed; if both fail, this message replaces the earlier one.
                if (!properties.List.RootFolder.Properties[serviceConsts.RAUProperties.RAU_IDWhenEnabled.ToString()].Equals(properties.List.ID.ToString()))
                {
                    String s = "STOP:\n\nLēgeris is active for this library but the list's ID has changed.";
                    s += "The most likely cause is an EXPORT/IMPORT operation that has created a copy of the original list";

                    properties.Cancel = true;
                    properties.ErrorMessage = s;
                    properties.Status = SPEventReceiverStatus.CancelWithError;
                }
            }
        }



        /// <summary>
        /// Only the library checks run here; the trace text marks the rest of the handler as not
        /// implemented.
        /// </summary>
        public override void ItemAdding(SPItemEventProperties properties)
        {
            CheckSiteCollectionID(ref properties);

            // CheckSiteCollectionID only flags a cancellation and does not throw, so these trace
            // calls still run on a cancelled add.
            Diagnostics.TraceToDeveloper(String.Format("++ItemAdding(NOT IMPLEMENTED) ID:{0} beforeLevel:{1} afterLevel:{2}", properties.ListItemId.ToString(), GetBefore_vti_level(properties), GetAfter_vti_level(properties)), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
            Diagnostics.TraceToDeveloper("--ItemAdding(NOT IMPLEMENTED)", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }




        /// <summary>
        /// Helper function for handling the vti_level item in the Properties dictionary
        /// </summary>
        private String GetBefore_vti_level(SPItemEventProperties properties)
        {
            // The short-circuit stops the indexer from running on a null BeforeProperties, and
            // "NULL" is returned in place of a missing value so the trace strings never fail.
            if (properties.BeforeProperties == null || properties.BeforeProperties["vti_level"] == null)
            {
                return "NULL";
            }

            return properties.BeforeProperties["vti_level"].ToString();
        }




        /// <summary>
        /// Helper function for handling the vti_level item in the Properties dictionary
        /// </summary>
        private String GetAfter_vti_level(SPItemEventProperties properties)
        {
            // Same guard as GetBefore_vti_level, applied to the after-image.
            if (properties.AfterProperties == null || properties.AfterProperties["vti_level"] == null)
            {
                return "NULL";
            }

            return properties.AfterProperties["vti_level"].ToString();
        }




        /// <summary>
        /// No library checks run here. The event is queued only for libraries that carry
        /// RAU_OwningShadowList.
        /// </summary>
        public override void ItemAdded(SPItemEventProperties properties)
        {
            Diagnostics.TraceToDeveloper(String.Format("++ItemAdded() ID:{0} beforeLevel:{1} afterLevel:{2}", properties.ListItemId.ToString(), GetBefore_vti_level(properties), GetAfter_vti_level(properties)), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

            if (properties.List.RootFolder.Properties.ContainsKey(serviceConsts.RAUProperties.RAU_OwningShadowList.ToString()))
            {
                // Any failure while creating the client or queuing the event is swallowed, so the
                // add itself is never affected and the closing trace still runs.
                try
                {
                    ZenveraForSharePointServiceClient client = new ZenveraForSharePointServiceClient();
                    // The Document here is built from properties alone; the check-in and update
                    // handlers also pass the client to it.
                    client.db_QueueEvent(new Zenvera.Service.Helpers.Location(properties.ListItem), (int)serviceConsts.RAUEvents.ItemAdded, new Helpers.Document(properties));
                }
                catch (Exception)
                {
                }
            }


            Diagnostics.TraceToDeveloper("--ItemAdded()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }




        /// <summary>
        /// The library checks run first and the survey check runs second. Either can set Cancel,
        /// and the survey check's message replaces any earlier one.
        /// </summary>
        public override void ItemCheckingIn(SPItemEventProperties properties)
        {
            CheckSiteCollectionID(ref properties);

            Diagnostics.TraceToDeveloper(String.Format("++ItemCheckingIn() ID:{0} beforeLevel:{1} afterLevel:{2}", properties.ListItemId.ToString(), GetBefore_vti_level(properties), properties.AfterProperties["vti_level"].ToString()), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
            CheckSurveyAssociation(properties);

            Diagnostics.TraceToDeveloper("--ItemCheckingIn()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

        }




        /// <summary>
        /// Runs only for libraries tagged with an owning shadow list. Inside elevated code it opens
        /// that shadow list and asks LocateReadingCategory whether the document is targeted by a
        /// reading category. If the category's value parses to a positive number and
        /// SurveyIsAssigned finds no matching survey row, the check-in is cancelled with a message.
        /// </summary>
        private void CheckSurveyAssociation(SPItemEventProperties properties)
        {
            if (properties.List.RootFolder.Properties.ContainsKey(serviceConsts.RAUProperties.RAU_OwningShadowList.ToString()))
            {
                // The property holds "webId;listId": token 0 is passed to OpenWeb and token 1 to
                // the list indexer, both parsed with new Guid, which throws on malformed text.
                string[] shadowListTokens = ((string)(properties.List.RootFolder.Properties[serviceConsts.RAUProperties.RAU_OwningShadowList.ToString()])).Split(';');

                // Runs elevated so the shadow list's web can be opened whatever the current user's
                // rights: the site is opened again inside the elevated code, as a site from the
                // user's context keeps the user's rights; the using blocks dispose only what is
                // opened here, not properties.Web.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite shadowListSite = new SPSite(properties.SiteId))
                    using (SPWeb shadowListWeb = shadowListSite.OpenWeb(new Guid(shadowListTokens[0])))
                    {
                        SPList shadowList = shadowListWeb.Lists[new Guid(shadowListTokens[1])];

                        // A non-null result is used as the category item whose
                        // rau_x0020_Reading_x0020_Category field is read below; null means the
                        // document is not targeted and check-in proceeds.
                        SPListItem targetedReadingCategory = LocateReadingCategory.IsDocumentTargeted(shadowList, properties.ListItem, ref m_targetReadingCategoryColumnStates, ref m_targetInheritedColumnValues);
                        if (targetedReadingCategory != null)
                        {
                            // A document whose file already carries RAU_Survey skips the
                            // questionnaire check entirely.
                            if (!properties.ListItem.File.Properties.ContainsKey(serviceConsts.RAUProperties.RAU_Survey.ToString()))
                            {
                                // Determine if this document is subject to a questionnaire
                                SPFieldMultiColumnValue thisReadingCategory = (SPFieldMultiColumnValue)targetedReadingCategory["rau_x0020_Reading_x0020_Category"];

                                Int32 QuestionnaireId = 0;

                                // The value at column SurveyDueDays is parsed as the questionnaire
                                // number. For example, "5" parses to 5 and sets the flag true, "0"
                                // sets it false, and empty or non-numeric text leaves the flag
                                // unchanged.
                                string v = thisReadingCategory[(int)serviceConsts.ReadingCategoryFieldColumn.SurveyDueDays];

                                if (!string.IsNullOrEmpty(v))
                                {
                                    if (Int32.TryParse(v, out QuestionnaireId))
                                    {
                                        requiresSurveyForQuestionnaire = (QuestionnaireId > 0);
                                    }
                                }

                                // Both casts unbox, so the values must be stored as boxed ints.
                                // They are used only to word the message.
                                int beforeVtiLevel = (int)properties.BeforeProperties["vti_level"];
                                int afterVtiLevel = (int)properties.AfterProperties["vti_level"];

                                // The short-circuit means the database is queried only when a
                                // questionnaire is required.
                                if (requiresSurveyForQuestionnaire && !SurveyIsAssigned(properties))
                                {
                                    // For example, a before-level of 2 and an after-level of 2
                                    // give "Item cannot be published"; any other pair gives
                                    // "checked in".
                                    string cancellationMessage = String.Format("Lēgeris\n\nItem cannot be {0} as a Reading Questionnaire must be set for this document. ",
                                        ((beforeVtiLevel == 2 && afterVtiLevel == 2) ? "published" : "checked in"));
                                    cancellationMessage += "You can do this using the Questionnaire settings button in the Manage section of the ribbon.";

                                    Diagnostics.TraceToDeveloper(cancellationMessage, 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

                                    // Unlike CheckSiteCollectionID, this sets Cancel and
                                    // ErrorMessage without assigning Status.
                                    properties.Cancel = true;
                                    properties.ErrorMessage = cancellationMessage;
                                }
                            }
                        }
                    }
                });
            }
        }



        /// <summary>
        /// Queues ItemCheckedIn for shadow-tagged libraries and ignores any failure, like
        /// ItemAdded.
        /// </summary>
        public override void ItemCheckedIn(SPItemEventProperties properties)
        {
            Administration.Diagnostics.TraceToDeveloper(String.Format("++ItemCheckedIn() ID:{0} beforeLevel:{1} afterLevel:{2}", properties.ListItemId.ToString(), GetBefore_vti_level(properties), GetAfter_vti_level(properties)), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

            if (properties.List.RootFolder.Properties.ContainsKey(serviceConsts.RAUProperties.RAU_OwningShadowList.ToString()))
            {
                try
                {
                    ZenveraForSharePointServiceClient client = new ZenveraForSharePointServiceClient();
                    // The client is passed to the Document as well, as ItemUpdated also does.
                    client.db_QueueEvent(new Zenvera.Service.Helpers.Location(properties.ListItem), (int)serviceConsts.RAUEvents.ItemCheckedIn, new Helpers.Document(properties, client));
                }
                catch (Exception)
                {
                }
            }


            Administration.Diagnostics.TraceToDeveloper("--ItemCheckedIn()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }


        /// <summary>
        /// Only the library checks run here; nothing is queued for check-out.
        /// </summary>
        public override void ItemCheckingOut(SPItemEventProperties properties)
        {
            CheckSiteCollectionID(ref properties);

            Administration.Diagnostics.TraceToDeveloper(String.Format("++ItemCheckingOut(NOT IMPLEMENTED) ID:{0} beforeLevel:{1} afterLevel:{2}", properties.ListItemId.ToString(), GetBefore_vti_level(properties), GetAfter_vti_level(properties)), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
            Administration.Diagnostics.TraceToDeveloper("--ItemCheckingOut(NOT IMPLEMENTED)", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }


        /// <summary>
        /// Trace only: no check and no queued event.
        /// </summary>
        public override void ItemCheckedOut(SPItemEventProperties properties)
        {
            Administration.Diagnostics.TraceToDeveloper(String.Format("++ItemCheckedOut(NOT IMPLEMENTED) ID:{0} beforeLevel:{1} afterLevel:{2}", properties.ListItemId.ToString(), GetBefore_vti_level(properties), GetAfter_vti_level(properties)), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
            Administration.Diagnostics.TraceToDeveloper("--ItemCheckedOut(NOT IMPLEMENTED)", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }


        /// <summary>
        /// Queues ItemUnCheckedOut for shadow-tagged libraries and swallows any failure.
        /// </summary>
        public override void ItemUncheckedOut(SPItemEventProperties properties)
        {
            Administration.Diagnostics.TraceToDeveloper(String.Format("++ItemUncheckedOut() ID:{0} beforeLevel:{1} afterLevel:{2}", properties.ListItemId.ToString(), GetBefore_vti_level(properties), GetAfter_vti_level(properties)), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

            if (properties.List.RootFolder.Properties.ContainsKey(serviceConsts.RAUProperties.RAU_OwningShadowList.ToString()))
            {
                try
                {
                    ZenveraForSharePointServiceClient client = new ZenveraForSharePointServiceClient();
                    client.db_QueueEvent(new Service.Helpers.Location(properties.ListItem), (int)serviceConsts.RAUEvents.ItemUnCheckedOut, new Helpers.Document(properties));
                }
                catch (Exception)
                {
                }
            }


            Administration.Diagnostics.TraceToDeveloper("--ItemUncheckedOut()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }


        /// <summary>
        /// Only the library checks run before a delete.
        /// </summary>
        public override void ItemDeleting(SPItemEventProperties properties)
        {
            CheckSiteCollectionID(ref properties);

            Administration.Diagnostics.TraceToDeveloper("++ItemDeleting(NOT IMPLEMENTED)", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
            Administration.Diagnostics.TraceToDeveloper("--ItemDeleting(NOT IMPLEMENTED)", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }


        /// <summary>
        /// Queues ItemDeleted for shadow-tagged libraries. Its traces omit the item ID that the
        /// other handlers log.
        /// </summary>
        public override void ItemDeleted(SPItemEventProperties properties)
        {
            Administration.Diagnostics.TraceToDeveloper("++ItemDeleted()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

            if (properties.List.RootFolder.Properties.ContainsKey(serviceConsts.RAUProperties.RAU_OwningShadowList.ToString()))
            {
                try
                {
                    ZenveraForSharePointServiceClient client = new ZenveraForSharePointServiceClient();
                    client.db_QueueEvent(new Helpers.Location(properties.ListItem), (int)serviceConsts.RAUEvents.ItemDeleted, new Helpers.Document(properties));
                }
                catch (Exception)
                {
                }
            }

            Administration.Diagnostics.TraceToDeveloper("--ItemDeleted()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }


        /// <summary>
        /// Only the library checks run before an update; no state is recorded for ItemUpdated.
        /// </summary>
        public override void ItemUpdating(SPItemEventProperties properties)
        {
            CheckSiteCollectionID(ref properties);

            Administration.Diagnostics.TraceToDeveloper(String.Format("++ItemUpdating() ID:{0} beforeLevel:{1} afterLevel:{2}", properties.ListItemId.ToString(), GetBefore_vti_level(properties), GetAfter_vti_level(properties)), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
            Administration.Diagnostics.TraceToDeveloper("--ItemUpdating()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }




        /// <summary>
        /// This is the only after-event whose queuing failures are not swallowed: they are logged
        /// to operations and rethrown.
        /// </summary>
        public override void ItemUpdated(SPItemEventProperties properties)
        {
            Administration.Diagnostics.TraceToDeveloper(String.Format("++ItemUpdated() ID:{0} beforeLevel:{1} afterLevel:{2}", properties.ListItemId.ToString(), GetBefore_vti_level(properties), GetAfter_vti_level(properties)), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

            // The monitored scope records timing under the logger's type name plus "
            // ItemUpdated()" and ends when the using block disposes it.
            using (Microsoft.SharePoint.Utilities.SPMonitoredScope msScope = new Microsoft.SharePoint.Utilities.SPMonitoredScope(rauLogger.GetShortTypeDetails() + " ItemUpdated()"))
            {
                if (properties.List.RootFolder.Properties.ContainsKey(serviceConsts.RAUProperties.RAU_OwningShadowList.ToString()))
                {
                    try
                    {
                        ZenveraForSharePointServiceClient client = new ZenveraForSharePointServiceClient();
                        client.db_QueueEvent(new Zenvera.Service.Helpers.Location(properties.ListItem), (int)serviceConsts.RAUEvents.ItemUpdated, new Helpers.Document(properties, client));
                    }
                    catch (Exception ex)
                    {
                        Diagnostics.LogToOperations(ex, "ItemUpdate()", (int)serviceConsts.LoggingID.ItemUpdated, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                        // The bare throw keeps the original stack trace; because it leaves the
                        // method, the closing trace below is skipped on failure.
                        throw;
                    }
                }
            }


            Administration.Diagnostics.TraceToDeveloper("--ItemUpdated()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }




        /// <summary>
        /// Resolves the list's location ID through the service client and opens the service
        /// database with the connection string the client supplies. It then checks for any
        /// rauEnabledSurveys row joined to Versions that matches the location, the item ID and the
        /// item's major version.
        /// </summary>
        private bool SurveyIsAssigned(SPItemEventProperties properties)
        {
            bool surveyIsAssigned = false;

            ZenveraForSharePointServiceClient client = new ZenveraForSharePointServiceClient();

            // A null location ID is sent to the query as an empty string.
            String locationId = client.GetLocationId(new Helpers.Location(properties.List));


            using (SqlConnection connection = new SqlConnection(client.GetServiceApplicationDatabaseConnectionString()))
            {
                // For example, "3.0" becomes "3", and the LIKE pattern becomes "3%". A version
                // without a '.' makes IndexOf return -1, and Substring then throws.
                string baseVersion = (string)properties.ListItem["Version"];
                baseVersion = baseVersion.Substring(0, baseVersion.IndexOf("."));

                // The Open call sits outside the try below, so connection failures reach the
                // caller.
                connection.Open();
                // TOP(1) is used because only the existence of a row matters, not its content.
                using (SqlCommand command = new SqlCommand("SELECT TOP(1) DocumentLocationId FROM rauEnabledSurveys S INNER JOIN Versions V ON  V.Id = S.VersionsId WHERE DocumentLocationId = @locationId AND ItemId = @itemId and Version like @version"))
                {
                    command.CommandType = CommandType.Text;
                    command.Connection = connection;
                    command.Parameters.AddWithValue("@locationId", locationId ?? String.Empty);
                    command.Parameters.AddWithValue("@itemId", properties.ListItemId);
                    command.Parameters.AddWithValue("@version", baseVersion + "%");
                    // Query errors are swallowed and leave the result false, so when a survey is
                    // required the check-in is cancelled.
                    try
                    {
                        using (SqlDataReader results = command.ExecuteReader())
                        {
                            if (results.HasRows)
                            {
                                surveyIsAssigned = true;
                            }
                            results.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }


            return surveyIsAssigned;
        }
    }
}
