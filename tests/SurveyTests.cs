/*
 * Tests reading questionnaires end to end through the in-process host, along with the CAML rules
 * that decide whether an answer is correct. Answered builds one shared scenario, guarded by the
 * static emptyResponse so it runs once per process; later tests reuse its libraryId, quizId and
 * captured empty-response page. The scenario must keep its order: category settings, survey
 * creation, expected answer, upload and assignment while checked out, check-in, both timer jobs,
 * then the responses. RulesSurvey and the last two tests work on the test farm directly, store
 * saved tests in a survey's root-folder property and run CAMLGen's query to see whether a response
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using TK.SPTools.CAMLBuilder.Expressions;
using Xunit;
using Zenvera.Service.Survey;

namespace Zenvera.Service.Tests
{
    /// <summary>
    /// Questionnaires through the host run in process: a survey of the Central Administration root
    /// web enabled for reading, given an expected answer and assigned to a document of an enabled
    /// library, whose check-in and jobs ask Alice to respond; and the rules the answer check rests
    /// on, on the farm of the tests.
    /// </summary>
    public class SurveyTests
    {
        /// <summary>
        /// Account identifiers used as the questionnaire addressee and the category owner.
        /// </summary>
        private const string Alice = "S-1-5-21-3623811015-3361044348-30300820-1101";
        private const string Owner = "S-1-5-21-3623811015-3361044348-30300820-1100";
        /// <summary>
        /// All lists and pages for these tests live on the Central Administration site.
        /// </summary>
        private static readonly string Web = HostedFarm.CentralAdministration;
        private static readonly string Library = Web + "/Questionnaires";
        /// <summary>
        /// Set once by Answered and shared by every test that calls it.
        /// </summary>
        private static string libraryId;
        private static string quizId;
        /// <summary>
        /// Also serves as Answered's done flag, so it must be set only after the scenario has run.
        /// </summary>
        private static string emptyResponse;

        private static string Action(string query)
        {
            // Sends a host action query and returns its text output.
            return HostedFarm.Action(query);
        }

        private static string Page(string page, string query)
        {
            // Builds a _layouts page URL on the Central Administration site.
            return Web + "/_layouts/" + page + "?" + query;
        }

        /// <summary>A survey of the web with a required Text question, Colour, and a Note question.</summary>
        private static string NewSurvey(string title, string listUrl)
        {
            // Template 102 makes a survey list; the first 36-character id in the output is taken
            // as the list id.
            string id = Regex.Match(Action("action=newlist&url=" + Uri.EscapeDataString(Web + "/") + "&title=" + Uri.EscapeDataString(title) + "&listurl=" + listUrl + "&template=102"), "[0-9a-f-]{36}").Value;
            // The required question is added without a type, and the second is a Note question,
            // the kind the overview later shows as unsupported for answers.
            Action("action=addquestion&required=true&question=Colour&list=" + Uri.EscapeDataString(Web + "/" + listUrl));
            Action("action=addquestion&type=Note&question=Comment&list=" + Uri.EscapeDataString(Web + "/" + listUrl));
            int status;
            // Submitting the dialog enables the survey for reading; the status is not checked.
            FormPage.Open(Page("rauSetSurveyForReading.aspx", "IsDlg=1&List=" + id)).Submit("btnOK", out status);
            return id;
        }

        private static string Upload(string name)
        {
            // Takes the item number after "as item", then checks the document out, because a
            // survey is assigned while the document is checked out.
            string id = Regex.Match(Action("action=upload&content=text&name=" + name + "&list=" + Uri.EscapeDataString(Library)), @"as item (\d+)").Groups[1].Value;
            Action("action=checkout&id=" + id + "&list=" + Uri.EscapeDataString(Library));
            return id;
        }

        private static FormPage SelectSurvey(string itemId)
        {
            // Opens the survey selection dialog for one item of the shared library.
            return FormPage.Open(Page("rauSelectSurvey.aspx", "IsDlg=1&List=" + libraryId + "&ItemId=" + itemId));
        }

        private static string Option(FormPage page, string title)
        {
            // The title goes into the pattern unescaped, so it must contain no regex
            // metacharacters; the value is HTML-decoded so it can be posted back.
            return System.Net.WebUtility.HtmlDecode(Regex.Match(page.Html, "<option value=\"([^\"]*)\">" + title + "</option>").Groups[1].Value);
        }

        /// <summary>
        /// Once: the library Questionnaires, whose category asks Alice for a questionnaire within 5
        /// days; the survey Colour quiz enabled, its expected answer "Blue" or beginning with "Navy",
        /// assigned to quizzed.txt while it is checked out; the check-in and both jobs run; Alice's
        /// response left empty, then "navy blue".
        /// </summary>
        private static void Answered()
        {
            // Returns at once after the first run, so the scenario happens once per process.
            if (emptyResponse != null)
            {
                return;
            }
            HostedFarm.ServiceApplication();
            HostedFarm.CentralAdministrationFeatures();
            // Template 101 with versioning gives a library whose check-in records a version for
            // the assignment.
            libraryId = Regex.Match(Action("action=newlist&url=" + Uri.EscapeDataString(Web + "/") + "&title=Questionnaires&listurl=Questionnaires&template=101&versioning=true"), "[0-9a-f-]{36}").Value;
            // Enabling with defaults reports the number of the library's reading category, which
            // is edited next.
            string category = Regex.Match(Action("action=enablelibrary&defaults=true&list=" + Uri.EscapeDataString(Library)), @"library reading category (\d+)").Groups[1].Value;
            int status;
            // Setting a field to null drops it from the post and so clears that checkbox; with the
            // inherit boxes cleared, the addressee, due days and owner given here apply.
            FormPage.Open(Web + "/Lists/rausettings/EditForm.aspx?ID=" + category)
                .Set("cbIsJustATemplate", null)
                .Set("cbInheritSurveyAddressees", null).Set("txtSurveyAddressees", Alice)
                .Set("cbInheritSurveyDueDays", null).Set("txtSurveyDueDays", "5")
                .Set("cbInheritOwner", null).Set("txtOwner", Owner)
                .Submit("save", out status);

            quizId = NewSurvey("Colour quiz", "Lists/ColourQuiz");
            // First test: equals Blue; the second is joined with Or and uses operator 8, which the
            // page later shows as Begins With, with value Navy.
            FormPage.Open(Page("rauSetSurveyAnswer.aspx", "IsDlg=1&Field=Colour&List=" + quizId)).Set("btnTestAnswer", null)
                .Set("tbPropValue_0", "Blue").Set("hi_ddSecondAndOr_0", "Or").Set("hi_ddPropTest_1", "8").Set("tbPropValue_1", "Navy").Set("_TestIndex", "1")
                .Submit("BtnSave", out status);

            string document = Upload("quizzed.txt");
            FormPage select = SelectSurvey(document);
            select.Set("ddSurveys", Option(select, "Colour quiz")).Submit("btnOK", out status);
            // Check-in and the two jobs produce the mail and the pending notification the later
            // tests check.
            Action("action=checkin&id=" + document + "&list=" + Uri.EscapeDataString(Library));
            Action("action=runjob&name=" + Uri.EscapeDataString("Lēgeris for SharePoint Document Events"));
            Action("action=runjob&name=" + Uri.EscapeDataString("Lēgeris for SharePoint Notification Services"));

            string form = Web + "/Lists/ColourQuiz/NewForm.aspx";
            // The first response leaves the required Colour empty, and its page is kept for the
            // validation check.
            emptyResponse = FormPage.Open(form, "CONTOSO\\alice").Submit("save", out status);
            // "navy blue" matches "Begins With Navy" despite the case, and a 302 shows the
            // response was saved.
            FormPage.Open(form, "CONTOSO\\alice").Set("field_Colour$TextField", "navy blue").Submit("save", out status);
            Assert.Equal(302, status);
        }

        [Fact]
        public void AnEnabledSurveyIsRegisteredWithItsAnswersListAndRefusesResponsesUntilItIsAssigned()
        {
            HostedFarm.ServiceApplication();
            HostedFarm.CentralAdministrationFeatures();
            string id = NewSurvey("Unassigned quiz", "Lists/UnassignedQuiz");
            // An enabled survey gets exactly one registration whose document location is still
            // null.
            Assert.Single(HostedFarm.Query("SELECT S.Id FROM rauEnabledSurveys S INNER JOIN Locations L ON L.Id = S.SurveyLocationId WHERE L.ListId = @ListId AND S.DocumentLocationId IS NULL", "@ListId", id));
            // The answers list is named by the survey's id and starts empty.
            Assert.StartsWith(id + " (0 items)", Action("action=items&list=" + Uri.EscapeDataString(Web + "/Lists/" + id)));
            // A response to a survey with no document is refused when the item is added.
            string refused = Assert.Throws<InvalidOperationException>(() => HostedFarm.Get(Web + "/_host.axd?action=additem&f.Colour=Blue&list=" + Uri.EscapeDataString(Web + "/Lists/UnassignedQuiz"), "CONTOSO\\alice")).Message;
            Assert.Contains("this survey is assigned to Lēgeris as a Reading Questionnaire, but is not assigned to a document.", refused);
        }

        [Fact]
        public void TheExpectedAnswerIsShownAsSavedAndASampleAnswerIsTestedAgainstIt()
        {
            Answered();
            FormPage page = FormPage.Open(Page("rauSetSurveyAnswer.aspx", "Field=Colour&List=" + quizId));
            // The saved values and operator appear again in the form.
            Assert.Contains("value=\"Blue\" name=\"surveyQuestionAnswer$surveyAnswerInputForm$tbPropValue_0\"", page.Html);
            Assert.Contains("value=\"Navy\" name=\"surveyQuestionAnswer$surveyAnswerInputForm$tbPropValue_1\"", page.Html);
            Assert.Contains("<option value=\"8\" selected=\"selected\">Begins With</option>", page.Html);
            // "Navy Blue" passes the Begins With test, while "Red" fails both tests.
            Assert.Contains(">Match<", page.Set("tbTestData", "Navy Blue").Post("btnTestAnswer").Html);
            Assert.Contains(">No match<", page.Set("tbTestData", "Red").Post("btnTestAnswer").Html);
        }

        [Fact]
        public void ASurveyIsAssignedToTheDocumentAndARefusedAssignmentSaysWhy()
        {
            Answered();
            // Assigning the quiz records the first library item together with a version id.
            Assert.Single(HostedFarm.Query("SELECT S.Id FROM rauEnabledSurveys S INNER JOIN Locations Q ON Q.Id = S.SurveyLocationId INNER JOIN Locations D ON D.Id = S.DocumentLocationId "
                + "WHERE Q.ListId = @Quiz AND D.ListId = @Library AND S.ItemId = 1 AND S.VersionsId IS NOT NULL", "@Quiz", quizId, "@Library", libraryId));

            NewSurvey("Spare quiz", "Lists/SpareQuiz");
            // This dialog is opened before the spare quiz is taken, so its list still offers it.
            FormPage stale = SelectSurvey(Upload("first.txt"));
            int status;
            FormPage other = SelectSurvey(Upload("second.txt"));
            // Assigning the spare quiz to second.txt first makes the stale dialog's later submit
            // refused.
            other.Set("ddSurveys", Option(other, "Spare quiz")).Submit("btnOK", out status);
            string refused = stale.Set("ddSurveys", Option(stale, "Spare quiz")).Submit("btnOK", out status);
            Assert.Contains("Sorry survey 'Spare quiz' is already assigned to another document or has been sent.", refused);
        }

        [Fact]
        public void AResponseIsCheckedAgainstTheExpectedAnswerAndCompletesTheQuestionnaire()
        {
            Answered();
            // The addressee is mailed a link to the questionnaire's new-item form.
            Assert.Contains(TimerJobTests.Mails(), m => m.To == "alice@contoso.local" && m.Body.Contains("<a href='" + Web + "/Lists/ColourQuiz/NewForm.aspx'>Open the questionnaire</a>"));
            // The empty response was rejected with SharePoint's required-field message.
            Assert.Contains("<span class=\"ms-formvalidation\">You must specify a value for this required field.</span>", emptyResponse);
            // The answers list marks the saved response as correct for Colour.
            Assert.Contains("rauAnswer_Colour = Yes\n", Action("action=items&list=" + Uri.EscapeDataString(Web + "/Lists/" + quizId)));
            // The response acknowledges the addressee's notification for the quizzed document.
            Assert.Single(HostedFarm.Query("SELECT N.Id FROM Notifications N INNER JOIN EmailTemplates E ON E.Id = N.EmailTemplateId INNER JOIN Documents D ON D.Id = E.DocumentId "
                + "WHERE D.Name = 'quizzed.txt' AND E.Category = 5 AND N.UserSID = @Sid AND N.Acknowledged IS NOT NULL", "@Sid", Alice));

            // A user who is not an addressee is refused.
            string refused = Assert.Throws<InvalidOperationException>(() => HostedFarm.Get(Web + "/_host.axd?action=additem&f.Colour=Blue&list=" + Uri.EscapeDataString(Web + "/Lists/ColourQuiz"), "CONTOSO\\bob")).Message;
            Assert.Contains("this survey is assigned to Lēgeris and you are not required to respond to it.", refused);
        }

        [Fact]
        public void TheOverviewAndTheSummaryShowTheQuestionsAndTheCorrectResponse()
        {
            Answered();
            string overview = HostedFarm.Get(Page("rauSurveyAnswers.aspx", "List=" + quizId));
            // Two questions, of which only Colour has a configured answer.
            Assert.Contains("This survey has 2 questions and 1 configured answers.", overview);
            Assert.Contains(" Question 1: Colour</h3>", overview);
            Assert.Contains("value=\"Edit expected answer\" onclick=\"openSetAnswerDialog(&#39;" + quizId + "&#39;,&#39;Colour&#39;);return false;\"", overview);
            // A Note question cannot be given an expected answer.
            Assert.Contains("value=\"Answers for Note is not supported\" disabled=\"disabled\"", overview);

            string summary = HostedFarm.Get(Page("rauSurveyAnswersSummary.aspx", "List=" + quizId));
            Assert.Contains("<b>1. Colour</b>", summary);
            // The tempered pattern does not cross the word "answers", so the count must follow its
            // own label: 1 correct of 1 gives 100%.
            Assert.Matches(new Regex(@">Correct answers<(?:(?!answers).)*>1 \(100%\)", RegexOptions.Singleline), summary);
            Assert.Matches(new Regex(@">Incorrect answers<(?:(?!answers).)*>0 \(0%\)", RegexOptions.Singleline), summary);
            Assert.Contains("Requested responses: 1", summary);

            // A survey with no saved answers offers Configure instead of Edit.
            string mixed = Regex.Match(Action("action=newlist&url=" + Uri.EscapeDataString(Web + "/") + "&title=Mixed&listurl=Lists/Mixed&template=102"), "[0-9a-f-]{36}").Value;
            Action("action=addquestion&type=MultiChoice&question=Pick&list=" + Uri.EscapeDataString(Web + "/Lists/Mixed"));
            Action("action=addquestion&question=Name&list=" + Uri.EscapeDataString(Web + "/Lists/Mixed"));
            Assert.Contains("value=\"Configure expected answer\"", HostedFarm.Get(Page("rauSurveyAnswers.aspx", "List=" + mixed)));
        }

        /// <summary>A survey of the tests' farm with the Text question Answer and its saved tests.</summary>
        private static SPList RulesSurvey(string tests)
        {
            // Works on the test farm directly, without the host.
            TestFarm.Load();
            SPWeb web = new SPSite(HostedFarm.Intranet + "/").RootWeb;
            SPList survey = web.Lists[web.Lists.Add("Rules " + Guid.NewGuid(), string.Empty, SPListTemplateType.Survey)];
            survey.Fields.Add("Answer", SPFieldType.Text, false);
            // Saved tests are kept in the root folder under "rauAnswer_" plus the field name.
            survey.RootFolder.Properties["rauAnswer_Answer"] = tests;
            return survey;
        }

        [Fact]
        public void CamlGenJoinsTheTestsInGroupsAndNamesTheResponse()
        {
            // Entries split on ";#" (the first is empty) and each entry on "^#" into joiner,
            // operator, value and next joiner; here 0 gives Eq, 1 gives Neq and 9 gives Contains.
            // A and B joined by And form a group, which Or then joins with C.
            SPList survey = RulesSurvey(";#;#None^#0^#A^#And;#None^#1^#B^#None;#Or^#9^#C^#None;#");
            const string Condition = "<Or><And><Eq><FieldRef Name='Answer' /><Value Type='Text'>A</Value></Eq><Neq><FieldRef Name='Answer' /><Value Type='Text'>B</Value></Neq></And>"
                + "<Contains><FieldRef Name='Answer' /><Value Type='Text'>C</Value></Contains></Or>";
            Assert.Equal("<Where>" + Condition + "</Where>", CAMLGen.GetCAMLforTextFieldAnswer2("Answer", survey));
            // Given an item id, the condition is ANDed with an Eq on the ID counter.
            Assert.Equal("<Where><And><Eq><FieldRef Name='ID' /><Value Type='Counter'>7</Value></Eq>" + Condition + "</And></Where>", CAMLGen.GetCAMLforTextFieldAnswer2("Answer", survey, 7));
            survey.RootFolder.Properties.Remove("rauAnswer_Answer");
            // Without the saved tests, the call throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => CAMLGen.GetCAMLforTextFieldAnswer2("Answer", survey, 7));
        }

        [Fact]
        public void EachOperatorChecksAResponse()
        {
            // Starts with no tests; each case stores its own.
            SPList survey = RulesSurvey(null);
            // One case an operator, at the edge its nearest other operator answers differently.
            var cases = new[]
            {
                Tuple.Create(CriteriaType.Eq, "Blue", "Navy", false), Tuple.Create(CriteriaType.Neq, "Blue", "Red", true),
                Tuple.Create(CriteriaType.Gt, "M", "M", false), Tuple.Create(CriteriaType.Geq, "M", "M", true),
                Tuple.Create(CriteriaType.Lt, "M", "M", false), Tuple.Create(CriteriaType.Leq, "M", "M", true),
                Tuple.Create(CriteriaType.BeginsWith, "avy", "Navy", false), Tuple.Create(CriteriaType.Contains, "av", "Navy", true)
            };
            // Collects every failing case so one run reports them all.
            List<string> wrong = new List<string>();
            foreach (var test in cases)
            {
                // Two columns with only index 1 set, giving the empty first entry of the stored
                // layout.
                SPFieldMultiColumnValue saved = new SPFieldMultiColumnValue(2);
                saved[1] = new TextSetting("None", test.Item1, test.Item2, "None", false).ToString();
                survey.RootFolder.Properties["rauAnswer_Answer"] = saved.ToString();
                SPListItem response = survey.AddItem();
                // Each response is a new item, so the ID-scoped query sees only that response.
                response["Answer"] = test.Item3;
                response.Update();
                // Correct means the query scoped to the new item returns it, so M against Gt M
                // gives 0 items and against Geq M gives 1.
                bool correct = survey.GetItems(new SPQuery { Query = CAMLGen.GetCAMLforTextFieldAnswer2("Answer", survey, response.ID) }).Count == 1;
                if (correct != test.Item4)
                {
                    wrong.Add(test.ToString());
                }
            }
            Assert.Empty(wrong);
        }
    }
}
