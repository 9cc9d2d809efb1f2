using System;
using System.Runtime.Serialization;
using Microsoft.SharePoint;

namespace Zenvera.Service.Survey
{
    /// <summary>
    /// The results of one survey question that has an expected answer: how many responses
    /// answered it correctly, incorrectly or not at all.
    /// </summary>
    [DataContract]
    public class QuestionAnswer
    {
        /// <summary>
        /// The question's title, kept for the serialised results, where the field is not written.
        /// </summary>
        [DataMember(Name = "Title", Order = 0)]
        private string title;

        /// <summary>
        /// Starts the counts of a question at 0.
        /// </summary>
        /// <param name="surveyQuestionField">The question's field in the survey.</param>
        /// <param name="numberOfResponsesRequested">How many users were asked to respond.</param>
        internal QuestionAnswer(SPField surveyQuestionField, int numberOfResponsesRequested)
        {
            this.SurveyQuestionField = surveyQuestionField;
            this.title = surveyQuestionField.Title;
            this.TypeAsString = surveyQuestionField.GetType().Name;
            this.NumberOfResponsesRequested = numberOfResponsesRequested;
        }

        /// <summary>
        /// The question's field in the survey. It is not serialised.
        /// </summary>
        public SPField SurveyQuestionField { get; private set; }

        /// <summary>
        /// The class name of the question's field, for example "SPFieldText" for a Text question.
        /// </summary>
        [DataMember(Order = 1)]
        public string TypeAsString { get; private set; }

        /// <summary>
        /// How many users were asked to respond to the survey; 0 when that is not known.
        /// </summary>
        [DataMember(Order = 2)]
        public int NumberOfResponsesRequested { get; private set; }

        /// <summary>
        /// How many responses the survey holds.
        /// </summary>
        [DataMember(Order = 3)]
        public int NumberOfResponses { get; internal set; }

        /// <summary>
        /// How many responses match the expected answer.
        /// </summary>
        [DataMember(Order = 4)]
        public int NumberCorrect { get; internal set; }

        /// <summary>
        /// How many responses do not match the expected answer.
        /// </summary>
        [DataMember(Order = 5)]
        public int NumberIncorrect { get; internal set; }

        /// <summary>
        /// How many responses left the question unanswered or were not checked; after
        /// QuestionnaireResults.ResolveUnanswered also the requested responses that never came.
        /// </summary>
        [DataMember(Order = 6)]
        public int NumberUnAnswered { get; internal set; }
    }
}
