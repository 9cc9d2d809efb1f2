/*
 * Renders a survey results page: a toolbar for the list's "Graphical Summary" view, then a bar
 * chart for each text question showing counts of correct, incorrect and unanswered responses.
 * CreateChildControls finds the main placeholder, puts the toolbar at position 0 and loads a
 * QuestionnaireResults for the list. OnPreRender then walks its Qs values and appends a panel for
 * each, filling only text questions through RenderHtmlChartGeneric, which calls
 * RenderHtmlChartEntry once per count. Percentages are taken of the requested number of responses
 * when that is set, otherwise of the actual responses.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using System.Text;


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
    using System.Text;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using TK.SPTools.CAMLBuilder;
    using Microsoft.SharePoint.ApplicationPages;

    public class AnswersSummary : ListPageBase
    {


        private RAULogger rauLogger;
        public static TraceDetails traceDetails = null;
        private static Object _lock = new Object();

        /// <summary>
        /// Searches the given control, else the given master page, else the page; returns the id
        /// and a space when nothing is found, so results can be joined into one error list.
        /// </summary>
        private String FindControl<T>(out T c, String controlId, MasterPage master = null, Control control = null) where T : Control
        {
            if (control != null)
            {
                c = (T)control.FindControl(controlId);
            }
            else
            {
                c = (master == null) ? (T)Page.FindControl(controlId) : (T)master.FindControl(controlId);
            }
            return (c == null) ? controlId + " " : string.Empty;
        }

        public AnswersSummary ()
        {
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);
        }

        QuestionnaireResults questionnaireResults;

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            // placeHolderMain is the only control this page requires; without it an SPException
            // names it.
            String failed2Find = FindControl(out placeHolderMain, "placeHolderMain", Page.Master);
            if (!String.IsNullOrEmpty(failed2Find)) throw new SPException(" rauSurveyAnswers.aspx controls not found: " + failed2Find);

            // The view is looked up by title; its id sets the toolbar's render context, and its
            // own toolbar template replaces the default only when one is named.
            SPView listView = List.Views["Graphical Summary"] ;
            ViewToolBar toolbar;
            toolbar = new ViewToolBar();
            toolbar.RenderContext = SPContext.GetContext(HttpContext.Current, listView.ID, List.ID, Web);

            if (!String.IsNullOrEmpty(listView.ToolbarTemplateName))
                toolbar.TemplateName = listView.ToolbarTemplateName;
            // Index 0 puts the toolbar before everything else, including the panels added in
            // OnPreRender.
            placeHolderMain.Controls.AddAt(0, toolbar);


            // Loaded here so OnPreRender can walk its questions.
            questionnaireResults = new QuestionnaireResults(List, Web, ref rauLogger, traceDetails);


        }

        private void RenderHtmlChartGeneric(QuestionAnswer qa, Panel answerSummaryPanel, int questionNumber)
        {
            StringBuilder htmlView = new StringBuilder();

            // The title is HTML-encoded while simple text formatting is allowed; the number is
            // written as is, for example "3. Colour".
            htmlView.Append("<h3 class=\"ms-standardheader, ms-vb\">" + 
                "<b>" + questionNumber + ". " + 
                SPHttpUtility.HtmlEncodeAllowSimpleTextFormatting(qa.SurveyQuestionField.Title) + "</b>" + 
                "</h3>\n"+
                "<table border=\"0\" cellpadding=\"0\" cellspacing=\"0\">\n");

            // Bars are drawn only with at least one response, so the total RenderHtmlChartEntry
            // divides by is never zero: it is either the nonzero requested count or this positive
            // response count.
            if (qa.NumberOfResponses > 0)
            {
                RenderHtmlChartEntry(htmlView, qa, qa.NumberCorrect, "Correct answers");
                RenderHtmlChartEntry(htmlView, qa, qa.NumberIncorrect, "Incorrect answers");
                RenderHtmlChartEntry(htmlView, qa, qa.NumberUnAnswered, "Un-answered");
            }

            // The footer shows the actual total when no requested count is set, otherwise the
            // requested count; the fixed cell widths are added only when the count shown is below
            // 1.
            if (qa.NumberOfResponsesRequested == 0)
            {
                htmlView.Append("<tr>" +
                    "<td" + ((qa.NumberOfResponses < 1) ? " style=\"width:18.75pt\"" : "") + "></td>" +
                    "<td valign=\"top\" colspan=\"3\"" + ((qa.NumberOfResponses < 1) ? " style=\"width:56.25pt\"" : "") + ">" +
                    "<hr size=\"1\" class=\"ms-surveyHR\">" +
                    "<div class=\"ms-surveyTotal\">Total: " + qa.NumberOfResponses + "</div>" +
                    "</td></tr>");
            }
            else
            {
                htmlView.Append("<tr>" +
                    "<td" + ((qa.NumberOfResponsesRequested < 1) ? " style=\"width:18.75pt\"" : "") + "></td>" +
                    "<td valign=\"top\" colspan=\"3\"" + ((qa.NumberOfResponsesRequested < 1) ? " style=\"width:56.25pt\"" : "") + ">" +
                    "<hr size=\"1\" class=\"ms-surveyHR\">" +
                    "<div class=\"ms-surveyTotal\">Requested responses: " + qa.NumberOfResponsesRequested + "</div>" +
                    "</td></tr>");
            }

            htmlView.Append("</table><br>\n");

            answerSummaryPanel.Controls.Add(new LiteralControl(htmlView.ToString()));

        }

        private void RenderHtmlChartEntry(StringBuilder htmlView, QuestionAnswer qa, int response, string szTitle)
        {
            // The total is the requested count when nonzero, otherwise the number of responses;
            // for example 4 correct out of 10 requested gives percent 0.4 and width 120 of 300.
            float total;
            if(qa.NumberOfResponsesRequested == 0)
                total = qa.NumberOfResponses;
            else 
                total = qa.NumberOfResponsesRequested;

            float percent = (float)response / total;
            // width only decides which of the three bar forms is written below.
            int width = (int)(percent * 300f);
            // The spacer height depends on whether the question has any correct answers, not on
            // this entry's count.
            htmlView.Append((qa.NumberCorrect < 1) ? "<tr><td style=\"height:3.75pt\"></td></tr>\n" : "<tr><td style=\"height:7.5pt\"></td></tr>\n");

            htmlView.Append("<tr>"+
                "<td style=\"font-size:.01em;width:1pt;padding-right:17pt\">&#160</td>"+
                "<td class=\"ms-vb\" style=\"padding-bottom:5px\">" + SPHttpUtility.NoEncode(szTitle) + "</td>"+
                "</tr>\n");

            htmlView.Append("<tr>"+
                "<td></td>"+
                "<td align=\"left\">"+
                "<table border=\"0\" cellpadding=\"0\" cellspacing=\"0\" style=\"width:375pt\">"+
                "<tr>"+
                "<td class=\"ms-surveyHBarLabel\" style=\"font-size:.01em;width:5pt\">&#160</td>"+
                "<td class=\"ms-SurveyHBarLabel\" style=\"width:70pt\">" + response + " (" + (int)((percent * 100.0) + 0.5) + "%)&#160</td>");

            // Width 0 draws an empty track and exactly 300 a full bar; anything between draws an
            // inner table whose width is the whole percent truncated, for example 0.6667 gives
            // 6666 / 100 = 66 in integer division, so "66%".
            if (width == 0)
            {
                htmlView.Append("<td class=\"ms-surveyHBarB\" style=\"height:17pt\">&#160</td>");
            }
            else if (width == 300)
            {
                htmlView.Append("<td class=\"ms-surveyHBar\" style=\"height:17pt\">&#160</td>");
            }
            else
            {
                htmlView.Append("<td class=\"ms-surveyHBarB\" style=\"height:11pt\">" +
                    "<table border=\"0\" cellpadding=\"0\" cellspacing=\"0\" height=\"100%\" width=\"" +
                    (int)(percent * 10000) / 100 + "%\">" +
                    "<tr><td class=\"ms-surveyHBar\">&#160</td></tr>" +
                    "</table>" + "</td>");
            }

            htmlView.Append("</tr></table></td></tr>\n");


        }

        /// <summary>
        /// Looked up in CreateChildControls and again in OnPreRender.
        /// </summary>
        protected Control placeHolderMain;


#pragma warning disable 649 // warning CS0649: Field never assigned to, and will always have its default value null
        protected Button BtnSave;
        protected Control rauSurveyQuestionTypeStringAnswer;

        protected InputFormSection surveySummary;

        protected Panel linksToQuestions;
        protected InputFormControl surveySummaryInputForm;
        protected Panel answersSummary;
#pragma warning restore 649

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // placeHolderMain is found again before the panels are appended to it.
            String failed2Find = FindControl(out placeHolderMain, "placeHolderMain", Page.Master );

            // Only text questions use up a number, so numbering skips other types; every entry
            // still appends a panel, which stays empty unless the type is "SPFieldText".
            int questionNumber = 1;
            foreach (QuestionAnswer qa in questionnaireResults.Qs.Values)
            {
                Panel answerSummaryPanel = new Panel();
                switch (qa.TypeAsString)
                {
                    case "SPFieldText":
                        RenderHtmlChartGeneric(qa, answerSummaryPanel, questionNumber++);
                        break;
                    default:
                        break;
                }
                placeHolderMain.Controls.Add(answerSummaryPanel);
            }
        }

        /// <summary>
        /// Sets the title of the question's answer template and adds the button that opens the answer dialog.
        /// Uses the question number in the control id to identify the questions and answers.
        /// </summary>
        /// <param name="questionField"></param>
        /// <param name="question"></param>
        private void AddQuestionAnswerTemplate(SPField questionField, int question)
        {
            Control c;
            // Rebuilds the container id from type and number, for example
            // "rauSurveyQuestionTypeTextAnswer_q2"; each nested lookup then searches the control
            // found before it.
            String failed2Find = FindControl(out c, String.Format("rauSurveyQuestionType{0}Answer_q{1}", questionField.TypeAsString, question.ToString()), control: placeHolderMain);

            InputFormSection section;
            failed2Find = FindControl(out section, "rauSurveyQuestionAnswer", control: c);

            section.Title = String.Format(" Question {0}: {1}", question, questionField.Title);

            InputFormControl bc;
            failed2Find = FindControl(out bc, "rauSurveyQuestionAnswerButtons" + questionField.TypeAsString, control: section);

            Panel answerButtonPanel;
            failed2Find = FindControl(out answerButtonPanel, "answerButtonPanel" + questionField.TypeAsString, control: bc);

            Button addAnswerButton = new Button();

            // The text is fixed here, whether or not an answer already exists.
            addAnswerButton.Text = "Configure answer";
            // Returning false after opening the dialog stops the button from posting back.
            addAnswerButton.OnClientClick = String.Format("openSetAnswerDialog('{0}','{1}');return false;", List.ID.ToString(), questionField.InternalName);


            // Cleared first so the panel holds only this button.
            answerButtonPanel.Controls.Clear();
            answerButtonPanel.Controls.Add(addAnswerButton);

        }

        
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // The service probe runs only on the first request, not on postbacks.
            if (Page.IsPostBack) return;

            Type type = GetType();
            ZenveraForSharePointServiceClient client = new ZenveraForSharePointServiceClient();
            cMessage dbError = cMessage.NoErrors;

            string lastError = null;
            string message = "";
            try { if (client != null) client.HelloWorld(); }
            catch (Exception ex) { lastError = ex.Message; }

            // A failed HelloWorld call is logged as a warning with event id 6800; an exception
            // from logging is caught and its text appended to the message.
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
            // The slash is added only when the current web's server-relative URL does not end with
            // one.
            Response.Redirect(String.Format("{0}{1}lists/{2}/overview.aspx",
                List.ParentWebUrl,
                (Web.ServerRelativeUrl.EndsWith("/")) ? "" : "/",
                List.RootFolder.Name));
        }
    }
}
