/*
 * Item event receiver for survey lists that gates new responses and mirrors them into a separate
 * answers list. Before an item is added to a list whose root folder carries the RAU_Survey
 * property, it queries the service application database. It first requires a document location
 * recorded for the survey's location, and then requires a notification row for the current user's
 * SID; either failure cancels the add with a message. After an add or update, when a list titled
 * with the survey's list ID exists, the response is copied into one answer item keyed by the
 * response item ID, with a Yes/No value for each text question. After an add, the service client
 * is also told that this user's SID completed the survey. The answersList and questions fields are
 * filled during each event and then read by GetOrCreateAnswerItem.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Zenvera.Service.Administration;
using Zenvera.Service.Helpers;
using Zenvera.Service.TimerJobs;
using Zenvera.Service.Survey;

namespace Zenvera.Service.EventReceivers
{
    /// <summary>
    /// List Item Events
    /// </summary>
    public class Surveys : SPItemEventReceiver
    {
        /// <summary>
        /// Set once by InitialiseDiagnostics in the constructor and passed by ref into each trace
        /// call in this class.
        /// </summary>
        private RAULogger rauLogger;
        /// <summary>
        /// Stays null when no answers list exists, which is why GetOrCreateAnswerItem is called
        /// only after RAUAnswerEnabled returns true.
        /// </summary>
        private SPList answersList;
        /// <summary>
        /// Survey fields gathered by FindQuestions; it appends to this list, and
        /// GetOrCreateAnswerItem then walks it to fill answer columns.
        /// </summary>
        private List<SPField> questions = new List<SPField>();
        private readonly Guid documentLocationId = Guid.Empty;

        public Surveys()
        {
            // traceDetails and _lock are static and shared by every instance, while rauLogger
            // belongs to this instance; all three go by ref so the helper can assign them.
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);
        }

        public static TraceDetails traceDetails = null;
        static object _lock = new object();

        /// <summary>
        /// An item is being added.
        /// </summary>
        public override void ItemAdding(SPItemEventProperties properties)
        {
            Diagnostics.TraceToDeveloper("++ItemAdding()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

            // Only lists whose root folder property bag has the RAU_Survey key are checked; on any
            // other list the add goes ahead with no database query.
            if (properties.List.RootFolder.Properties.ContainsKey(serviceConsts.RAUProperties.RAU_Survey.ToString()))
            {
                // The document check runs first, so the per-user query in UserRespondsToSurvey
                // runs only when a document location is found.
                if (!SurveyAssignedToDocument(properties))
                {
                    string sMsg = "Lēgeris\n\n" +
                          "Item cannot be added because this survey is assigned to Lēgeris as a Reading Questionnaire," +
                          " but is not assigned to a document.";
                    Diagnostics.TraceToDeveloper(sMsg, 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
                    // Setting Cancel stops the add, and SharePoint shows ErrorMessage to the user
                    // instead of saving the item.
                    properties.Cancel = true;
                    properties.ErrorMessage = sMsg;
                }
                else
                {
                    if (!UserRespondsToSurvey(properties))
                    {
                        string sMsg = "Lēgeris\n\n" +
                  "Item cannot be added because this survey is assigned to Lēgeris and you are not required to respond to it.";
                        Diagnostics.TraceToDeveloper(sMsg, 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
                        properties.Cancel = true;
                        properties.ErrorMessage = sMsg;
                    }
                }
            }

            Diagnostics.TraceToDeveloper("--ItemAdding()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }

        /// <summary>
        /// An item was added.
        /// </summary>
        public override void ItemAdded(SPItemEventProperties properties)
        {
            Diagnostics.TraceToDeveloper("++ItemAdded()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

            // Check if rau answer parameters exist
            if (RAUAnswerEnabled(properties, out answersList))
            {
                GetOrCreateAnswerItem(properties);
            }

            // Call the WCF service to update the task record
            ZenveraForSharePointServiceClient svc = new ZenveraForSharePointServiceClient();
            // The location ID comes back as a string and is turned into a Guid only at the
            // SurveyCompleted call below.
            string survey_guid = svc.GetLocationId(new Location(properties.List));

            SPUser user = properties.Web.CurrentUser;
            string sUserSid = user.Sid;
            string sUserLogin = user.LoginName;

            // When the SPUser has no SID (null or empty), one is resolved from the login name
            // through DocumentEventsJob.GetSid.
            if (String.IsNullOrEmpty(user.Sid))
            {
                sUserSid = DocumentEventsJob.GetSid(sUserLogin);
            }

            // Runs for every added item, whether or not an answers list exists; new Guid throws if
            // survey_guid is null or not in a GUID format.
            svc.SurveyCompleted(new Guid(survey_guid), sUserSid);

            Diagnostics.TraceToDeveloper("--ItemAdded()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }

        /// <summary>
        /// An item was deleted.
        /// </summary>
        public override void ItemDeleted(SPItemEventProperties properties)
        {
            Diagnostics.TraceToDeveloper("++ItemDeleted()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
            // Check if rau answer parameters exist
            RAUAnswerEnabled(properties, out answersList);
            Diagnostics.TraceToDeveloper("--ItemDeleted()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }

        /// <summary>
        /// An item was updated.
        /// </summary>
        public override void ItemUpdated(SPItemEventProperties properties)
        {
            Diagnostics.TraceToDeveloper("++ItemUpdated()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
            // Check if Answer parameters exist
            if (RAUAnswerEnabled(properties, out answersList))
            {
                // An update reuses the answer item found through its _SurveyID, so repeated edits
                // keep refreshing the same record instead of adding new ones.
                GetOrCreateAnswerItem(properties);
            }
            Diagnostics.TraceToDeveloper("--ItemUpdated()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }

        /// <summary>
        /// Looks up the survey's answers list, the list whose title is the event's own ListId (not
        /// the survey itself), and returns true whenever that list is found. Callers pass the
        /// answersList field, so GetOrCreateAnswerItem works on what this stores.
        /// </summary>
        private bool RAUAnswerEnabled(SPItemEventProperties properties, out SPList answersList)
        {
            // TryGetList returns null rather than throwing when no list has that title.
            answersList = properties.Web.Lists.TryGetList(properties.ListId.ToString());
            return (answersList != null);
        }

        private void GetOrCreateAnswerItem(SPItemEventProperties properties)
        {
            //Find or create rauAnswerList item.            
            string camlSurveyReference = "<Where><Eq><FieldRef Name='_SurveyID' /><Value Type='Number'>{0}</Value></Eq></Where>";

            SPQuery surveyReferenceQuery = new SPQuery();
            // The response item ID is placed into the CAML template; for example, item 7 gives
            // <Value Type='Number'>7</Value>, matching answer items whose _SurveyID is 7.
            surveyReferenceQuery.Query = string.Format(camlSurveyReference, properties.ListItemId.ToString());
            // With RowLimit 1, Count is either 0 or 1, so a new answer item is created only when
            // no match exists.
            surveyReferenceQuery.RowLimit = 1;

            SPListItemCollection items = answersList.GetItems(surveyReferenceQuery);
            SPListItem item = null;
            if (items.Count == 1)
            {
                item = items[0];
            }
            else
            {
                // The new item is tagged with the response ID so that a later ItemUpdated finds it
                // through the query above.
                item = answersList.Items.Add();
                item["_SurveyID"] = properties.ListItemId;
            }

            // Find out which questions are related to the list receiving the event
            FindQuestions(properties);

            // Populate rauAnswerList Item.
            SPQuery query;
            SPListItemCollection col;
            foreach (SPField question in questions)
            {
                // Questions the respondent left empty are skipped, so any value already in that
                // answer column stays as it was.
                if (properties.ListItem[question.Id] != null)
                {
                    // An ArgumentNullException while building or running the query skips only that
                    // question, and the loop moves on to the next one.
                    try
                    {
                        // Only Text questions are written; every other field type falls through to
                        // default and leaves its column untouched.
                        switch (question.TypeAsString)
                        {
                            case "Text":
                                query = new SPQuery();
                                query.Query = CAMLGen.GetCAMLforTextFieldAnswer2(question.InternalName,
                                    properties.List, properties.ListItemId);
                                // The generated query runs against the survey list itself; exactly
                                // one match gives Yes, and anything else, such as 0 or 2 matches,
                                // gives No.
                                col = properties.List.GetItems(query);
                                item["rauAnswer_" + question.InternalName] = col.Count == 1 ? "Yes" : "No";
                                break;
                            default:
                                break;
                        }
                    }
                    catch (ArgumentNullException)
                    {
                    }
                }
            }
            // A single Update saves _SurveyID and all answer columns together; a newly added item
            // is first stored here.
            item.Update();
        }

        private void FindQuestions(SPItemEventProperties properties)
        {
            // Only the list's first content type is inspected, so fields that exist only on other
            // content types are never treated as questions.
            SPContentType surveyContentType = properties.List.ContentTypes[0];
            // The '{' prefix test keeps new Guid from throwing on SourceId values that are not
            // GUIDs; a field is kept only if it came from this list and is not a PageSeparator.
            foreach (SPField f in surveyContentType.Fields)
            {
                //We dont want hidden pagebreaks to appear     
                if (f.SourceId.StartsWith("{"))
                {
                    if (new Guid(f.SourceId).Equals(properties.ListId))
                        if (f.TypeAsString != "PageSeparator")
                            questions.Add(f);
                }
            }
        }

        private bool SurveyAssignedToDocument(SPItemEventProperties properties)
        {
            bool blnReturn = false;

            ZenveraForSharePointServiceClient svc = new ZenveraForSharePointServiceClient();
            string survey_guid = svc.GetLocationId(new Location(properties.List));

            // connection.Open sits outside the try below, so an open failure propagates out of
            // ItemAdding instead of returning false.
            using (var connection = new SqlConnection(svc.GetServiceApplicationDatabaseConnectionString()))
            {
                connection.Open();
                using (var command = new SqlCommand(
                    "SELECT TOP (1) DocumentLocationId FROM " +
                      "rauEnabledSurveys WHERE (SurveyLocationId = @SurveyLocationId) AND (DocumentLocationId IS NOT NULL)"))
                {
                    command.CommandType = System.Data.CommandType.Text;
                    command.Connection = connection;
                    // A null location ID is sent as DBNull; under default ANSI NULL handling the
                    // equality then matches no rows and the result is false.
                    command.Parameters.AddWithValue("@SurveyLocationId", (object)survey_guid ?? DBNull.Value);
                    // Only whether a row exists matters, and the DocumentLocationId value is never
                    // read; any exception from executing or reading leaves the result false, which
                    // cancels the add.
                    try
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                blnReturn = true;
                            }

                            reader.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return blnReturn;
        }

        /// <summary>
        /// Returns true when at least one row exists for this user's SID and this survey's
        /// location; the same SID fallback as in ItemAdded is applied first.
        /// </summary>
        private bool UserRespondsToSurvey(SPItemEventProperties properties)
        {
            ZenveraForSharePointServiceClient svc = new ZenveraForSharePointServiceClient();
            string survey_guid = svc.GetLocationId(new Location(properties.List));

            SPUser user = properties.Web.CurrentUser;
            string sUserSid = user.Sid;
            string sUserLogin = user.LoginName;

            if (String.IsNullOrEmpty(user.Sid))
            {
                sUserSid = DocumentEventsJob.GetSid(sUserLogin);
            }

            // Notifications link to EmailTemplates by template ID, and EmailTemplates link to
            // rauEnabledSurveys through a shared VersionsId; UserSID is written unqualified, so it
            // must resolve to exactly one joined table.
            string sSQLQuery =
                "Select * from Notifications INNER JOIN EmailTemplates On Notifications.EmailTemplateId = EmailTemplates.Id INNER JOIN " +
                "rauEnabledSurveys ES On ES.VersionsId = EmailTemplates.VersionsId " +
                "WHERE ES.SurveyLocationId = @SurveyLocationId AND UserSID = @UserSID ";

            bool blnReturn = false;
            using (var connection = new SqlConnection(svc.GetServiceApplicationDatabaseConnectionString()))
            {
                connection.Open();
                using (var command = new SqlCommand(sSQLQuery))
                {
                    command.CommandType = System.Data.CommandType.Text;
                    command.Connection = connection;
                    command.Parameters.AddWithValue("@SurveyLocationId", (object)survey_guid ?? DBNull.Value);
                    command.Parameters.AddWithValue("@UserSID", (object)sUserSid ?? DBNull.Value);
                    // As in SurveyAssignedToDocument, any exception during execution or reading
                    // yields false, so the add is cancelled.
                    try
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                blnReturn = true;
                            }

                            reader.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return blnReturn;
        }
    }
}
