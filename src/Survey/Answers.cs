/*
 * Builds a SharePoint list page that shows each question of a survey and a button to set that
 * question's expected answer. CreateChildControls finds the page's fixed controls. It collects the
 * survey's question fields and any matching answer fields, then inserts one template container per
 * question into the main placeholder, with an id that holds the question's type and number.
 * OnPreRender walks the same question list in the same order, rebuilds each id, and fills the
 * container it finds with a title and an answer button. Both passes must number questions the same
 * way, so a question without a template still uses up its number.
 */
using System;
using System.Collections.Generic;

using System.Linq;


namespace Zenvera.Service.Survey
{
    using Zenvera.Service.Administration;
    using Zenvera.Service.Helpers;
    using Microsoft.BusinessData.Runtime;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Taxonomy;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.WebControls;
    using System.Web;
    using System.Web.UI.WebControls;
    using TK.SPTools.CAMLBuilder;
    using System.Web.UI;
    using Microsoft.SharePoint.ApplicationPages;

    /// <summary>
    /// Shows all the questions and allows the configuration of the potential answers.
    /// </summary>
    public class Answers : ListPageBase
    {

        /// <summary>
        /// Shared by every instance of the page, and set together with the logger by
        /// InitialiseDiagnostics under the static lock.
        /// </summary>
        public static TraceDetails traceDetails = null;
        private static Object _lock = new Object();

        private RAULogger rauLogger;


        public string PageToRedirectOnCancel { get; set; }

        /// <summary>
        /// Looks for the id inside the given control if one is passed, otherwise inside the given
        /// master page, otherwise inside the page. It returns the id followed by a space when
        /// nothing is found and an empty string otherwise, so callers can join the results and
        /// throw once with every missing id. A control of another type makes the cast throw.
        /// </summary>
        private String FindControl<T>(out T c, String controlId, MasterPage master = null, Control control = null) where T : Control
        {
            if (control != null)
            {
                c = (T) control.FindControl(controlId);
            }
            else
            {
                c = (master == null) ? (T) Page.FindControl(controlId) : (T)master.FindControl(controlId);
            }
            return (c == null) ? controlId + " " : string.Empty;
        }

        /// <summary>
        /// Filled by FindQuestions in the order of the content type's fields; CreateChildControls
        /// and OnPreRender both number questions by this order.
        /// </summary>
        List<SPField> questions = new List<SPField>();
        List<SPField> answers = new List<SPField>();
        int questionNumber = 1;
        /// <summary>
        /// Index in placeHolderMain where the next question container goes; starting at 2 places
        /// containers after the first two child controls, and each insert advances it so questions
        /// keep their order.
        /// </summary>
        int insertAt = 2;
        private int questionCount;

        public Answers () 
        {
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);
        }

        /// <summary>
        /// Locates the questions of this survey among the fields of the list's first content type, and the answers configured for them.
        /// </summary>
        private void FindQuestions ()
        {
            // Only the list's first content type is searched for questions.
            SPContentType ct = List.ContentTypes[0];
            foreach (SPField field in ct.Fields)
            {
                // Only a SourceId that starts with a brace is passed to the Guid constructor; of
                // those, only fields whose source is this list and that are not page separators
                // count as questions.
                if (field.SourceId.StartsWith("{"))
                {
                    if (new Guid(field.SourceId).Equals(List.ID) && (field.TypeAsString != "PageSeparator")) questions.Add(field);
                }
            }

            // Now try to get the answers list for this survey, which is named after the id of the survey list.
            SPList answersList = Web.Lists.TryGetList(List.ID.ToString());
            // With no answers list, answers stays empty and every Text question gets the
            // "Configure expected answer" text.
            if (answersList == null) return;
            foreach (SPField f in questions)
            {
                // An answer field is matched by the internal name "rauAnswer_" followed by the
                // question's internal name.
                if (answersList.Fields.ContainsField("rauAnswer_" + f.InternalName)) answers.Add(answersList.Fields["rauAnswer_" + f.InternalName]);
            }

        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            EnableViewState = false;
            // Each lookup after the first searches inside the control found before it, following
            // the page's nesting; all missing ids are gathered and reported in one SPException.
            String failedToFinds = FindControl(out placeHolderMain, "placeHolderMain", Page.Master);
            failedToFinds += FindControl(out surveySummary, "surveySummary", control: placeHolderMain);
            failedToFinds += FindControl(out linksToQuestions, "linksToQuestions", control:  surveySummary);
            failedToFinds += FindControl(out surveySummaryInputForm, "surveySummaryInputForm", control: surveySummary);
            failedToFinds += FindControl(out answersSummary, "answersSummary", control: surveySummaryInputForm);
            if (!String.IsNullOrEmpty(failedToFinds)) throw new SPException(" rauSurveyAnswers.aspx controls not found: " + failedToFinds);

            FindQuestions ();

            questionNumber = 1;
            // For example, 5 questions with 2 answer fields gives "This survey has 5 questions and
            // 2 configured answers."
            answersSummary.Controls.Add(new LiteralControl(
                String.Format("This survey has {0} questions and {1} configured answers.", questions.Count, answers.Count)));

            foreach( SPField questionField in questions) 
            {
                // The template name comes from the field type, so a Text field needs a template
                // named "rauSurveyQuestionTypeTextAnswer".
                ITemplate template = SPControlTemplateManager.GetTemplateByName(
                    String.Format("rauSurveyQuestionType{0}Answer", questionField.TypeAsString));

                // Questions whose type has no template named rauSurveyQuestionType{type}Answer get
                // no control but still use up their number, as OnPreRender numbers every question.
                if (template == null)
                {
                    questionNumber++;
                    continue;
                }

                TemplateContainer templateCtrl = new TemplateContainer();
                template.InstantiateIn(templateCtrl);
                // For example, a Text question that is the survey's second question gets the id
                // "rauSurveyQuestionTypeTextAnswer_q2".
                templateCtrl.ID = String.Format("rauSurveyQuestionType{0}Answer_q{1}", questionField.TypeAsString, (questionNumber++).ToString());

                placeHolderMain.Controls.AddAt(insertAt++, templateCtrl);
            }

            // Null when the request has no referrer.
            PageToRedirectOnCancel = (Page.Request.UrlReferrer != null) ? Page.Request.UrlReferrer.ToString() : null;
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // Reset to 1 so each rebuilt id matches the one given in CreateChildControls for the
            // same question.
            questionNumber = 1;
            foreach (SPField questionField in questions)
            {
                AddQuestionAnswerTemplate(questionField, questionNumber++);
            }


            Type type = GetType();
            // The ver query value changes the script URL whenever that version changes.
            Page.ClientScript.RegisterClientScriptBlock(type, "rauSurveyAnswers", String.Format("<script type='text/javascript' src='/_layouts/rauSurveyAnswers.js?ver={0}' ></script> ",
                lfsAssembly.Version));

        }

        /// <summary>
        /// Found in the master page by CreateChildControls; it receives one container per question.
        /// </summary>
        protected Control placeHolderMain;

#pragma warning disable 649 // warning CS0649: Field never assigned to, and will always have its default value null
        protected Control rauSurveyQuestionTypeStringAnswer;

        protected InputFormSection surveySummary;

        protected Panel linksToQuestions;
        protected InputFormControl surveySummaryInputForm;
        protected  Panel answersSummary;
#pragma warning restore 649

        /// <summary>
        /// Adds the user interface controls used to configure the answers for each question.
        /// </summary>
        /// <param name="questionField"></param>
        /// <param name="question"></param>
        private void AddQuestionAnswerTemplate(SPField questionField, int question)
        {
            // Rebuilds the id from CreateChildControls; a question whose type had no template has
            // no container, and the method returns without changing the page.
            Control c;
            String failed2Find = FindControl(out c, String.Format("rauSurveyQuestionType{0}Answer_q{1}", questionField.TypeAsString, question.ToString()), control: placeHolderMain);
            if (c == null) return;

            InputFormSection section;
            // The nested lookups use ids that end with the field type, for example
            // "answerButtonPanelText" for a Text question.
            failed2Find += FindControl(out section, "rauSurveyQuestionAnswer", control: c);

            // For example, question 2 titled "Name" gives " Question 2: Name".
            section.Title = String.Format(" Question {0}: {1}", question, questionField.Title);

            InputFormControl bc;
            failed2Find += FindControl(out bc, "rauSurveyQuestionAnswerButtons" + questionField.TypeAsString, control: section);

            Panel answerButtonPanel;
            failed2Find += FindControl(out answerButtonPanel, "answerButtonPanel" + questionField.TypeAsString, control: bc);

            Button addAnswerButton = new Button();

            // Only Text questions get a working button; every other type gets a disabled button
            // saying its type is not supported.
            switch (questionField.TypeAsString)
            {
                case "Text":
                    {
                        // An answer field whose title is "rauAnswer_" plus the question's internal
                        // name switches the text to "Edit expected answer".
                        SPField answerField = answers.Find(x => x.Title == ("rauAnswer_" + questionField.InternalName));
                        addAnswerButton.Text = answerField != null ? "Edit expected answer" : "Configure expected answer";
                        // The click passes the survey list id and the question's internal name to
                        // the dialog, and returns false so the button does not post back.
                        addAnswerButton.OnClientClick = String.Format("openSetAnswerDialog('{0}','{1}');return false;", List.ID.ToString(), questionField.InternalName);
                    }
                    break;
                default:
                    addAnswerButton.Text =  String.Format("Answers for {0} is not supported", questionField.TypeDisplayName);
                    addAnswerButton.Enabled = false;
                    break;
            }

            // Cleared first so the panel holds exactly one button.
            answerButtonPanel.Controls.Clear();
            answerButtonPanel.Controls.Add(addAnswerButton);

        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // The service check runs only on the first request, not on postbacks.
            if (Page.IsPostBack) return;

            Type type = GetType();
            ZenveraForSharePointServiceClient client = new ZenveraForSharePointServiceClient();

            string lastError = null;
            string message = "";
            // HelloWorld is called only as a probe; the message of any exception it throws is
            // kept.
            try { if (client != null) client.HelloWorld(); }
            catch (Exception ex) { lastError = ex.Message; }

            // On failure the message is logged to operations as a warning with event id 6800; an
            // exception from logging is caught and its text and stack trace appended to the
            // message.
            if (client == null || !String.IsNullOrEmpty(lastError))
            {
                message = "ERROR: Lēgeris service application is not available. ";
                if (client == null) message += " (ZenveradServiceApplicationProxy == null)";
                message += lastError;
                try
                {
                    Diagnostics.LogToOperations(message, 6800, EventSeverity.Warning, ref rauLogger, traceDetails);
                }
                catch (Exception ex)
                {
                    message += ex.Message + " " + ex.StackTrace;
                }

            }
        }

        protected void BtnClose_Click(object sender, EventArgs e)
        {
            // Adds a slash between parent web URL and "lists" only when the current web's
            // server-relative URL does not end with one; for example "/sites/team" and folder
            // "Survey1" give "/sites/team/lists/Survey1/overview.aspx".
            Response.Redirect(String.Format("{0}{1}lists/{2}/overview.aspx",
                List.ParentWebUrl,
                (Web.ServerRelativeUrl.EndsWith("/")) ? "" : "/",
                List.RootFolder.Name));
        }

    }
}
