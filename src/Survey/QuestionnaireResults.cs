using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Runtime.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Zenvera.Service.Administration;
using Zenvera.Service.Helpers;

namespace Zenvera.Service.Survey
{
    /// <summary>
    /// The results of a survey used as a Reading Questionnaire: for each question with an
    /// expected answer, the number of correct, incorrect and unanswered responses, and the number
    /// of users asked to respond. Serialised with DataContractJsonSerializer for reporting.
    /// </summary>
    /// <remarks>
    /// The questions are the fields of the survey's first content type whose SourceId is the
    /// survey's id, less page separators, that have a "rauAnswer_" + internal name column in the
    /// answers list (the hidden list titled with the survey's id). Each response of the survey is
    /// looked up in the answers list by _SurveyID; "Yes" counts as correct, "No" as incorrect, and
    /// anything else, or no answer item, as unanswered.
    /// </remarks>
    [DataContract]
    public class QuestionnaireResults
    {
        private const string answerColumnPrefix = "rauAnswer_";
        private const string surveyIdColumn = "_SurveyID";
        private const string correctChoice = "Yes";
        private const string incorrectChoice = "No";
        private const int questionnaireResultsEventId = 6800;

        /// <summary>
        /// Requested users with no response have been added to the unanswered counts.
        /// </summary>
        private bool unansweredResolved;

        /// <summary>
        /// Reads the questions, the responses and their answers, and the number of users asked to
        /// respond. When the answers list does not exist, Qs stays empty.
        /// </summary>
        /// <param name="questionnaireList">The survey.</param>
        /// <param name="web">The web holding the survey and its answers list.</param>
        /// <param name="rauLogger">The caller's logger.</param>
        /// <param name="traceDetails">The caller's trace details.</param>
        public QuestionnaireResults(SPList questionnaireList, SPWeb web, ref RAULogger rauLogger, TraceDetails traceDetails)
        {
            if (questionnaireList == null)
            {
                throw new ArgumentNullException("questionnaireList");
            }

            if (web == null)
            {
                throw new ArgumentNullException("web");
            }

            this.Qs = new Dictionary<string, QuestionAnswer>();
            this.NumberOfResponsesRequested = this.GetNumberOfResponsesRequested(questionnaireList, ref rauLogger, traceDetails);

            SPList answersList = web.Lists.TryGetList(questionnaireList.ID.ToString());
            if (answersList == null)
            {
                Diagnostics.TraceToDeveloper(string.Format("QuestionnaireResults() survey '{0}' has no answers list.", questionnaireList.Title), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
            }
            else
            {
                this.FindQuestions(questionnaireList, answersList);
                if (this.Qs.Count > 0)
                {
                    this.CountAnswers(questionnaireList, answersList);
                }
            }

            // A single trace line without "++"/"--", so that building the results never closes the
            // caller's trace transaction (which would send the trace mail).
            Diagnostics.TraceToDeveloper(string.Format("QuestionnaireResults() survey '{0}': {1} questions with answers, {2} responses requested.", questionnaireList.Title, this.Qs.Count, this.NumberOfResponsesRequested), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);
        }

        /// <summary>
        /// How many users were asked to respond: the distinct recipients of the survey's
        /// questionnaire notifications. 0 when none were sent or they could not be read.
        /// </summary>
        [DataMember(Order = 0)]
        public int NumberOfResponsesRequested { get; private set; }

        /// <summary>
        /// The results of each question with an expected answer, by the question's internal name,
        /// in question order.
        /// </summary>
        [DataMember(Order = 1)]
        public Dictionary<string, QuestionAnswer> Qs { get; private set; }

        /// <summary>
        /// Counts every requested user who has not responded as unanswered on each question, so
        /// that correct + incorrect + unanswered is at least the requested number. Calling it
        /// again changes nothing.
        /// </summary>
        public void ResolveUnanswered()
        {
            if (this.unansweredResolved)
            {
                return;
            }

            foreach (QuestionAnswer qa in this.Qs.Values)
            {
                int missing = qa.NumberOfResponsesRequested - qa.NumberOfResponses;
                if (missing > 0)
                {
                    qa.NumberUnAnswered += missing;
                }
            }

            this.unansweredResolved = true;
        }

        /// <summary>
        /// Adds an entry to Qs for each question of the survey that has an answer column.
        /// </summary>
        private void FindQuestions(SPList questionnaireList, SPList answersList)
        {
            SPContentType surveyContentType = questionnaireList.ContentTypes[0];
            foreach (SPField field in surveyContentType.Fields)
            {
                // Only braced SourceIds are the survey's own questions.
                if (field.SourceId == null || !field.SourceId.StartsWith("{"))
                {
                    continue;
                }

                if (!new Guid(field.SourceId).Equals(questionnaireList.ID) || field.TypeAsString == "PageSeparator")
                {
                    continue;
                }

                if (answersList.Fields.ContainsField(answerColumnPrefix + field.InternalName) && !this.Qs.ContainsKey(field.InternalName))
                {
                    this.Qs.Add(field.InternalName, new QuestionAnswer(field, this.NumberOfResponsesRequested));
                }
            }
        }

        /// <summary>
        /// Counts, for each response of the survey, its answer to each question.
        /// </summary>
        private void CountAnswers(SPList questionnaireList, SPList answersList)
        {
            // The answer items by the id of the response they belong to; the first one wins.
            Dictionary<int, SPListItem> answers = new Dictionary<int, SPListItem>();
            foreach (SPListItem answerItem in answersList.Items)
            {
                object surveyId = answerItem[surveyIdColumn];
                if (surveyId == null)
                {
                    continue;
                }

                int responseId;
                try
                {
                    responseId = Convert.ToInt32(surveyId, CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    continue;
                }

                if (!answers.ContainsKey(responseId))
                {
                    answers.Add(responseId, answerItem);
                }
            }

            foreach (SPListItem response in questionnaireList.Items)
            {
                SPListItem answerItem;
                answers.TryGetValue(response.ID, out answerItem);

                foreach (KeyValuePair<string, QuestionAnswer> qa in this.Qs)
                {
                    qa.Value.NumberOfResponses++;

                    string answer = answerItem == null ? null : Convert.ToString(answerItem[answerColumnPrefix + qa.Key], CultureInfo.InvariantCulture);
                    if (answer == correctChoice)
                    {
                        qa.Value.NumberCorrect++;
                    }
                    else if (answer == incorrectChoice)
                    {
                        qa.Value.NumberIncorrect++;
                    }
                    else
                    {
                        qa.Value.NumberUnAnswered++;
                    }
                }
            }
        }

        /// <summary>
        /// The number of distinct users sent a questionnaire notification (category Survey) for
        /// this survey. A failure is logged and gives 0.
        /// </summary>
        private int GetNumberOfResponsesRequested(SPList questionnaireList, ref RAULogger rauLogger, TraceDetails traceDetails)
        {
            const string SQL_STATEMENT =
                "SELECT COUNT(DISTINCT N.UserSID) FROM Notifications N " +
                "INNER JOIN EmailTemplates E ON N.EmailTemplateId = E.Id " +
                "INNER JOIN rauEnabledSurveys ES ON ES.VersionsId = E.VersionsId " +
                "WHERE ES.SurveyLocationId = @SurveyLocationId AND E.Category = @Category";

            int requested = 0;
            try
            {
                ZenveraForSharePointServiceClient svc = new ZenveraForSharePointServiceClient();
                string surveyLocationId = svc.GetLocationId(new Location(questionnaireList));
                if (string.IsNullOrEmpty(surveyLocationId))
                {
                    Diagnostics.TraceToDeveloper(string.Format("QuestionnaireResults() survey '{0}' has no location id.", questionnaireList.Title), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
                    return 0;
                }

                using (SqlConnection connection = new SqlConnection(svc.GetServiceApplicationDatabaseConnectionString()))
                {
                    connection.Open();
                    using (SqlCommand command = new SqlCommand(SQL_STATEMENT, connection))
                    {
                        command.CommandType = System.Data.CommandType.Text;
                        command.Parameters.AddWithValue("@SurveyLocationId", new Guid(surveyLocationId));
                        command.Parameters.AddWithValue("@Category", (int)serviceConsts.EmailTemplateCategory.Survey);

                        object count = command.ExecuteScalar();
                        if (count != null && count != DBNull.Value)
                        {
                            requested = Convert.ToInt32(count, CultureInfo.InvariantCulture);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Diagnostics.LogToOperations(ex, string.Format("QuestionnaireResults() the requested responses of survey '{0}' could not be read.", questionnaireList.Title), questionnaireResultsEventId, EventSeverity.Error, ref rauLogger, traceDetails);
                requested = 0;
            }

            return requested;
        }
    }
}
