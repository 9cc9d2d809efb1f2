/*
 * Builds a SharePoint list page where an editor sets up to 20 chained text-match tests for one
 * survey question, saves them, and tries them against sample input. The question is named by the
 * "Field" query-string value. On first load, OnInit probes the service client and logs if it
 * cannot be reached. On every request it adds a hidden Test Answer button. OnPreRender finds the
 * layout panels and builds the 20 test rows from settings kept in the survey's root-folder
 * property bag. It then emits a script block that maps server IDs to client IDs for the page
 * script. Saving serialises the posted hidden fields into that property bag and adds a matching
 * column to a hidden answers list. Testing saves first, then runs the generated CAML query against
 * a throwaway survey holding the test data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Workflow;
using System.Diagnostics;
using System.Resources;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint.ApplicationPages;
using System.Collections;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Security.Permissions;
using System.Web;


using Zenvera.Service.Helpers;
using Zenvera.Service.Administration;


namespace Zenvera.Service.Survey
{
	public class SetAnswer : ListPageBase
	{
		/// <summary>
		/// Only Text is defined, so its ordinal 0 picks "Single line of text " from
		/// questionTypeDescriptions; Enum.Parse of any other field type string throws.
		/// </summary>
		public enum surveyFieldTypes : int { Text };


		/// <summary>
		/// Shared by all instances of the page and filled by InitialiseDiagnostics under _lock
		/// together with the per-instance logger.
		/// </summary>
		public static TraceDetails traceDetails = null;
		private static object _lock = new object();
		/// <summary>
		/// Each prefix is joined with a test index from 0 to 19 to form a server control ID, for
		/// example "ddPropTest_4". Vars declares JavaScript variables with the same names, so the
		/// page script reaches each control through its client ID.
		/// </summary>
		private const string testRow_IdPrefix = "testRow_";
		private const string firstSpanAndOr_IdPrefix = "spanFirstAndOr_";
		private const string ddFirstAndOr_IdPrefix = "ddPropAndOr_";
		private const string spanPropAndValue_IdPrefix = "spanPropAndValue_";
		private const string ddOperator_IdPrefix = "ddPropTest_";
		private const string tbPropValue_IdPrefix = "tbPropValue_";
		private const string secondSpanAndOr_IdPrefix = "spanSecondAndOr_";
		private const string ddSecondAndOr_IdPrefix = "ddSecondAndOr_";
		private const string spanPlusMinus_IdPrefix = "spanPlusMinus_";
		private const string addLink_IdPrefix = "addLink_";
		private const string minusLink_IdPrefix = "minusLink_";
		private const string tbPropReqValidator_IdPrefix = "reqTB_";
		/// <summary>
		/// Prefix of the root-folder property holding the last test data per field; it does not
		/// start with "rauAnswer_", so CreateOrUpdateAnswersList does not turn it into a column.
		/// </summary>
		private const string testDataKey = "rauAnswerTestData_";


		private RAULogger rauLogger;

		private Control placeHolderMain;
		private InputFormSection surveyQuestionAnswer;
		private InputFormControl surveyAnswerInputForm;
		private Panel answerPanel;
		private Panel answerDescriptionPanel;
		private Button btnTestAnswer;
		private Label lblTestResult;
		private HtmlGenericControl answerSpan;
		private Literal nonBreakingSpace = new Literal();

		/// <summary>
		/// Parallel arrays indexed by test number; their length 20 must stay equal to maxTests or
		/// the row loop overruns them.
		/// </summary>
		private HtmlGenericControl[] firstAndOrSpanArray = new HtmlGenericControl[20];
		private HtmlGenericControl[] OperatorDropDownListArray = new HtmlGenericControl[20];
		private HtmlGenericControl[] propAndValueSpanArray = new HtmlGenericControl[20];
		private TextBox[] PropValueTextBoxArray = new TextBox[20];
		private HtmlGenericControl[] AndOrDropDownListArray = new HtmlGenericControl[20];
		private HtmlGenericControl[] secondAndOrSpanArray = new HtmlGenericControl[20];
		private HtmlGenericControl[] AndOrInnerDropDownListArray = new HtmlGenericControl[20];
		private HtmlGenericControl[] AddLinkArray = new HtmlGenericControl[20];
		private HtmlGenericControl[] RemoveLinkArray = new HtmlGenericControl[20];
		private RequiredFieldValidator[] PropTBReqValidatorArray = new RequiredFieldValidator[20];
		/// <summary>
		/// Filled by SaveTextFieldAnswer from the posted form, one slot per test, and then joined
		/// into the stored settings string.
		/// </summary>
		private string[] input_AndOrLeft = new string[20];
		private string[] input_Operator = new string[20];
		private string[] input_Value = new string[20];
		private string[] input_AndOrRight = new string[20];


		/// <summary>
		/// Set from the "Field" query string in CreateChildControls, which the click handlers force
		/// through EnsureChildControls before they use it.
		/// </summary>
		string fieldInternalName;
		/// <summary>
		/// Parsed saved settings: slot 0 is left empty and test i lives in slot i + 1, so Count - 1
		/// is the number of saved tests.
		/// </summary>
		SPFieldMultiColumnValue fieldSettings;

		const int maxTests = 20;
		/// <summary>
		/// Indexed by the surveyFieldTypes ordinal in AddFieldTypeAndQuestion, so its order must
		/// follow that enum.
		/// </summary>
		string[] questionTypeDescriptions =
				{
				"Single line of text ",
				"Multiple lines of text ",
				"Choice (menu to choose from) ",
				"Rating Scale (a matrix of choices or a Likert scale) ",
				"Number (1, 1.0, 100) ",
				"Currency ($, ¥, €) ",
				"Date and Time ",
				"Lookup (information already on this site) ",
				"Yes/No (check box) ",
				"Person or Group ",
				"Page Separator (inserts a page break into your survey)",
				"External Data"
			};


		List<SPField> questions = new List<SPField>();

		/// <summary>
		/// Set once the dialog-closing script has been flushed; OnPreRender then returns at once
		/// instead of rebuilding the form.
		/// </summary>
		private bool btnSaveExiting = false;
		private bool btnTestDataExecuting = false; // specifies if OnClick(1) event comes from Test button or Save button - protects against Context.Response.End() in Save button when Test button executing 
		/// <summary>
		/// Per-row flag reused inside the row loop: true when row i has a saved setting.
		/// </summary>
		private bool testHasSettings = false;
		/// <summary>
		/// Holds the previous row's testHasSettings, so the first unsaved row after the saved ones
		/// can be shown.
		/// </summary>
		private bool prevTestHasSettings = false;
		/// <summary>
		/// True when at least one test is saved, which decides whether row 0 or the last saved row
		/// shows the plus and minus links.
		/// </summary>
		private bool testsHaveSettings = false;

		private SPField targetField;



		/// <summary>
		/// Option values are these integers, not names; values 6 and 7 are skipped, so "Begins
		/// With" posts "8" and "Contains" posts "9".
		/// </summary>
		public enum CAMLTextOperators : int {
			Equals,
			Does_not_equal,
			Greater_than,
			Greater_than_or_equal,
			Less_than,
			Less_than_or_equal,
			Begins_With = 8,
			Contains
		};

		/// <summary>
		/// Each text, with spaces turned into underscores, must equal a CAMLTextOperators name, or
		/// Enum.Parse in AddCAMLOperators throws.
		/// </summary>
		string[] strarrCAMLTextOperators = { "Equals", "Does not equal", "Greater than", "Greater than or equal", "Less than", "Less than or equal",
																 "Begins With", "Contains"};

		/// <summary>
		/// The empty entry becomes the option value "None" with blank text, meaning no link to a
		/// neighbouring test.
		/// </summary>
		string[] AndOrOptions = { "", "And", "Or" };

		public SetAnswer()
		{
			// Create a service & logger object to assist with diagnostics in this class instance.
			ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);

			// Only this text is reused; each separator is a fresh LiteralControl built from it,
			// because one control instance cannot sit in several places in the tree.
			nonBreakingSpace.Text = "\u00A0";
		}

		/// <summary> Helper method to get a control by ID from the Master or another control. </summary>
		string FindControl<T>(out T c, string controlId, System.Web.UI.MasterPage master = null, Control control = null) where T : Control
		{
			// Searches inside the given control first, then the master page, then the page; the
			// direct cast throws if a control with that ID has another type.
			if (control != null)
				c = (T) control.FindControl(controlId);
			else
				c = master == null ? (T)Page.FindControl(controlId) : (T)master.FindControl(controlId);
			// Returns the missing ID plus a space, so callers can chain several lookups with +=
			// and throw once with every missing ID listed.
			return c == null ? controlId + " " : String.Empty;
		}



		/// <summary>
		/// Also runs through EnsureChildControls in the click handlers, so fieldInternalName and
		/// placeHolderMain are set before saving or testing.
		/// </summary>
		protected override void CreateChildControls()
		{
			this.fieldInternalName = Page.Request.QueryString["Field"];
			// Lookup all UI controls to use in Zenvera - required because we're using LayoutsPageBase and Visual developer generated type controls do not cast well
			string controlNotFoundLog = FindControl<Control>(out this.placeHolderMain, "placeHolderMain", Page.Master);

			// An empty log means every lookup succeeded; anything else holds the missing IDs.
			if (!String.IsNullOrEmpty(controlNotFoundLog))
				throw new SPException(" rauSetSurveyAnswer.aspx controls not found: " + controlNotFoundLog);

		}

		protected override void OnInit(EventArgs e)
		{
			// Base initialisation must run before Page.IsPostBack and Page.Master are used below.
			base.OnInit(e);

			// Check this method is not being executed for postback/btnTestAnswer_Click method since that method is the one being called after TestAnswer button is clicked.
			if (!Page.IsPostBack)
			{
				var type = GetType();
				var client = new ZenveraForSharePointServiceClient();

				// Act on proxy object.
				string proxyError = null;
				string errorMsg = "";

				// HelloWorld acts only as a reachability probe; its exception message becomes part
				// of the logged error.
				try { if (client != null) client.HelloWorld(); } catch (Exception ex) { proxyError = ex.Message; };

				// A failed probe is logged as a critical operations event, but nothing is thrown,
				// so the page still loads without the service.
				if ((client == null) || ! String.IsNullOrEmpty(proxyError))
				{
					errorMsg = "ERROR: Lēgeris service application is not available. ";
					if (client == null)
						errorMsg += " (ZenveraServiceApplicationProxy == null)";
					errorMsg += proxyError;

					try { Zenvera.Service.Administration.Diagnostics.LogToOperations(errorMsg, 6800, Microsoft.SharePoint.Administration.EventSeverity.ErrorCritical, ref rauLogger, traceDetails); }
					catch (Exception ex) { errorMsg += ex.Message + " " + ex.StackTrace; }
				}
			}


			// Lookup all UI controls to use in Zenvera - required because we're using LayoutsPageBase and Visual developer generated type controls do not cast well
			string controlNotFoundLog = FindControl<Control>(out this.placeHolderMain, "placeHolderMain", Page.Master);

			if (!String.IsNullOrEmpty(controlNotFoundLog))
				throw new SPException(" rauSetSurveyAnswer.aspx controls not found: " + controlNotFoundLog);

			#region Controls

			// Created and wired on every request, postbacks included, so the posted event can be
			// routed to BtnTestAnswer_Click. The ID is fixed so the event target matches.
			btnTestAnswer = new Button();
			btnTestAnswer.ID = "btnTestAnswer";
			btnTestAnswer.UseSubmitBehavior = false;
			btnTestAnswer.Click += new System.EventHandler(this.BtnTestAnswer_Click);
			btnTestAnswer.Text = "Test Answer";
			// The button is hidden by style; Vars publishes its client ID as _btnTestAnswer, so
			// the page script can fire it.
			btnTestAnswer.Attributes.Add("style", "visibility:hidden");


			// Only TestTextFieldAnswer adds this label to the page, once a result is known.
			lblTestResult = new Label();
			lblTestResult.ID = "lblTestResult";

			this.placeHolderMain.Controls.Add(btnTestAnswer);

			#endregion

		}


		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);

			if (btnSaveExiting) return; // Shoortcircuit if save button is exiting, because Context.Response.End() is called and that causes a ThreadAbortException which cannot be trapped from a try.catch if placed around Context.Response.End() because Context.Response.End() causes immediate exit.

			//  Lookup all UI controls to use in Zenvera - required because we're using LayoutsPageBase and Visual developer generated type controls do not cast well
			string controlNotFoundLog = FindControl<InputFormSection>(out this.surveyQuestionAnswer, "surveyQuestionAnswer", null, this.placeHolderMain);
			// Each lookup searches inside the container found by the one before. If a container is
			// missing, the next lookup falls back to the page, and every missing ID still ends in
			// one exception.
			controlNotFoundLog += FindControl<Panel>(out this.answerDescriptionPanel, "answerDescriptionPanel", null, this.surveyQuestionAnswer);
			controlNotFoundLog += FindControl<InputFormControl>(out this.surveyAnswerInputForm, "surveyAnswerInputForm", null, this.surveyQuestionAnswer);
			controlNotFoundLog += FindControl<Panel>(out this.answerPanel, "answerPanel", null, this.surveyAnswerInputForm);
			if (!String.IsNullOrEmpty(controlNotFoundLog))
				throw new SPException(" rauSetSurveyAnswer.aspx controls not found: " + controlNotFoundLog);



			// Reread here into a local, so this method does not depend on the field set in
			// CreateChildControls.
			string fieldInternalName = Page.Request.QueryString["Field"];

			this.targetField = this.List.Fields.GetFieldByInternalName(fieldInternalName);
			string fieldType = targetField.TypeAsString;

			// Only single-line text questions get a form; any other field type stops the page with
			// an exception.
			switch (fieldType)
			{
				case "Text":
					this.AddControlsForTextFieldQuestionAnswer();
					break;
				default:
					throw new Exception("field type " + targetField.TypeAsString + " not coded for");
			}



			// Holds the index of the last saved test, which SaveTextFieldAnswer reads back. Three
			// saved tests give Count 4 and the value "2"; with nothing saved it is "0".
			this.Page.ClientScript.RegisterHiddenField("_TestIndex", fieldSettings != null && fieldSettings.Count > 1 ? (fieldSettings.Count - 2).ToString() : "0");

			var type = GetType();
			// The first block declares the ID variables from Vars; the second loads the page
			// script, with the assembly version in its URL so a new version is not served from a
			// stale cache.
			Page.ClientScript.RegisterClientScriptBlock(type, "rauSetSurveyAnswerjS",
				String.Format("<script type='text/javascript'>//<![CDATA[\n{0}\n//]]>\n</script>", Vars()) +
				String.Format("<script type='text/javascript' src='/_layouts/rauSetSurveyAnswer.js?ver={0}' ></script>", lfsAssembly.Version));

		}


		/// <summary>
		/// Note: Must be called AFTER the PlaceHolders to which the controls will be added have been identified.
		/// </summary>
		private string Vars()
		{
			// Must run after AddControlsForTextFieldQuestionAnswer has added all 20 rows. A
			// missing row or child gives null, and reading its ClientID then throws.
			StringBuilder js = new StringBuilder();
			for (int i = 0; i < maxTests; i++)
			{
				Control testRow = answerPanel.FindControl(testRow_IdPrefix + i.ToString());
				// Writes lines such as "var testRow_3 = '<client id>';", so the script can use the
				// server ID as a variable name.
				js.AppendFormat("var {0}{1} = '{2}';\n", testRow_IdPrefix, i.ToString(), testRow.ClientID);

				Control ddFirstAndOr = testRow.FindControl(ddFirstAndOr_IdPrefix + i.ToString());
				js.AppendFormat("var {0}{1} = '{2}';\n", ddFirstAndOr_IdPrefix, i.ToString(), ddFirstAndOr.ClientID);
				// The h_ variables hold the names of the hidden fields, which are registered with
				// fixed names and keep them when rendered.
				js.AppendFormat("var h_{0}{1} = 'hi_{0}{1}';\n", ddFirstAndOr_IdPrefix, i.ToString());

				Control firstSpanAndOr = testRow.FindControl(firstSpanAndOr_IdPrefix + i.ToString());
				js.AppendFormat("var {0}{1} = '{2}';\n", firstSpanAndOr_IdPrefix, i.ToString(), firstSpanAndOr.ClientID);

				Control spanPropAndValue = testRow.FindControl(spanPropAndValue_IdPrefix + i.ToString());
				js.AppendFormat("var {0}{1} = '{2}';\n", spanPropAndValue_IdPrefix, i.ToString(), spanPropAndValue.ClientID);

				// Only the hidden field name is published for the operator select; the script
				// works on the select itself through the "this" passed to its onchange handler.
				js.AppendFormat("var h_{0}{1} = 'hi_{0}{1}';\n", ddOperator_IdPrefix, i.ToString());

				Control secondSpanAndOr = testRow.FindControl(secondSpanAndOr_IdPrefix + i.ToString());
				js.AppendFormat("var {0}{1} = '{2}';\n", secondSpanAndOr_IdPrefix, i.ToString(), secondSpanAndOr.ClientID);

				Control ddSecondAndOr = testRow.FindControl(ddSecondAndOr_IdPrefix + i.ToString());
				js.AppendFormat("var {0}{1} = '{2}';\n", ddSecondAndOr_IdPrefix, i.ToString(), ddSecondAndOr.ClientID);
				js.AppendFormat("var h_{0}{1} = 'hi_{0}{1}';\n", ddSecondAndOr_IdPrefix, i.ToString());

				Control spanPlusMinus = testRow.FindControl(spanPlusMinus_IdPrefix + i.ToString());
				js.AppendFormat("var {0}{1} = '{2}';\n", spanPlusMinus_IdPrefix, i.ToString(), spanPlusMinus.ClientID);

				Control minusLink = testRow.FindControl(minusLink_IdPrefix + i.ToString());
				js.AppendFormat("var {0}{1} = '{2}';\n", minusLink_IdPrefix, i.ToString(), minusLink.ClientID);

				// The add-link variable is declared for rows 0 to 18 only; row 19 has no following
				// row.
				if (i < (maxTests - 1))
				{
					Control addLink = testRow.FindControl(addLink_IdPrefix + i.ToString());
					js.AppendFormat("var {0}{1} = '{2}';\n", addLink_IdPrefix, i.ToString(), addLink.ClientID);
				}

				Control tbPropReqValidator = testRow.FindControl(tbPropReqValidator_IdPrefix + i.ToString());
				js.AppendFormat("var {0}{1} = '{2}';\n", tbPropReqValidator_IdPrefix, i.ToString(), tbPropReqValidator.ClientID);
			}
			Control btnShowCAML = answerPanel.FindControl("btnShowCAML"); // This btn set in rauSetSurveyAnswer.aspx
			// This button comes from the page markup, so its variable is written only when it
			// exists.
			if (btnShowCAML != null) js.AppendFormat("var _btnShowCAML = '{0}';\n", btnShowCAML.ClientID);


			js.AppendFormat("var _btnTestAnswer = '{0}';\n", btnTestAnswer.ClientID);
			if (answerSpan != null) js.AppendFormat("var _answerSpan = '{0}';\n", answerSpan.ClientID);



			return js.ToString();
		}



		/// <summary>
		/// Builds all 20 rows every time, saved or not, and shows or hides them by style, so the
		/// client script can reveal more rows without a postback.
		/// </summary>
		private void AddControlsForTextFieldQuestionAnswer()
		{

			// Fills the description panel first; it relies on answerDescriptionPanel having been
			// found in OnPreRender.
			this.AddFieldTypeAndQuestion();

			// Reads the string that SaveTextFieldAnswer wrote under "rauAnswer_" plus the field's
			// internal name.
			this.fieldSettings = new SPFieldMultiColumnValue((string)this.List.RootFolder.Properties["rauAnswer_" + this.fieldInternalName]);
			// Count must exceed 1 because slot 0 never holds a test.
			this.testsHaveSettings = this.fieldSettings != null && this.fieldSettings.Count > 1;

			for (int i = 0; i < maxTests; i++)
			{
				// Row i is saved when i < Count - 1; with Count 4, rows 0, 1 and 2 are saved and
				// rows 3 to 19 are blank.
				this.testHasSettings = fieldSettings != null && i < (fieldSettings.Count - 1);
				if (i == 0) { this.prevTestHasSettings = this.testHasSettings; }

				TextSetting settingsObj = null;
				// The offset of one skips the unused slot 0.
				if (testHasSettings) { settingsObj = new TextSetting(fieldSettings[i + 1]); }


				string id = "" + i.ToString();
				string nextId = "" + (i + 1).ToString();
				Panel testRow = new Panel();
				testRow.ID = testRow_IdPrefix + i.ToString();

				// The nobr wrapper keeps a row's selects, text box, links and validator on one
				// line.
				HtmlGenericControl noBreakWrapperDiv = new HtmlGenericControl("nobr");

				#region First And&Or

				firstAndOrSpanArray[i] = new HtmlGenericControl("span");
				firstAndOrSpanArray[i].ID = firstSpanAndOr_IdPrefix + id;

				AndOrDropDownListArray[i] = new HtmlGenericControl("select");
				AndOrDropDownListArray[i].ID = ddFirstAndOr_IdPrefix + id;

				// insert 'And' and 'Or' into select
				AddAndOrListItems(AndOrDropDownListArray[i], testHasSettings ? settingsObj.AndOrLeft : null);

				// SaveTextFieldAnswer reads this hidden field, not the select. A disabled select
				// is left out of a form post, so its value has to travel here. Unsaved rows start
				// as "None".
				Page.ClientScript.RegisterHiddenField("hi_ddPropAndOr_" + id, this.testHasSettings ? settingsObj.AndOrLeft : "None");// String Gets set because otherwise if state(selection value) is JavaScript will enter undefined and throw an error. It is the drop down list that gets disabled.  

				if (i == 0 || (testHasSettings && settingsObj.AndOrLeft == "None")) { firstAndOrSpanArray[i].Attributes.Add("style", "visibility:hidden"); } // hide first test's And or or option or when settings specify none
				// The arguments are written without quotes, so in the script they are the global
				// variables that Vars declares, not string literals.
				string ddPropAndOrOnChange = String.Format
						("onChangeFirstAndOr(this, {0} , {1}, {2}, {3}, {4});",
						("h_ddPropAndOr_" + id),
						id,
						(minusLink_IdPrefix + id),
						(addLink_IdPrefix + (i - 1).ToString()),
						i > 0 ? (firstSpanAndOr_IdPrefix + (i - 1).ToString()) : "null"
						);
				AndOrDropDownListArray[i].Attributes.Add("onchange", ddPropAndOrOnChange);
				// A saved row's left And/Or is locked; the script keeps the hidden field value
				// instead.
				if (testHasSettings && i < (fieldSettings.Count - 1)) { AndOrDropDownListArray[i].Disabled = true; }



				firstAndOrSpanArray[i].Controls.Add(AndOrDropDownListArray[i]);
				noBreakWrapperDiv.Controls.Add(firstAndOrSpanArray[i]);
				noBreakWrapperDiv.Controls.Add(new LiteralControl(nonBreakingSpace.Text));

				#endregion

				#region Operator & value

				// The operator select and value box share one span, so the script can show or hide
				// them together.
				propAndValueSpanArray[i] = new HtmlGenericControl("span");
				propAndValueSpanArray[i].ID = spanPropAndValue_IdPrefix + id;

				OperatorDropDownListArray[i] = new HtmlGenericControl("select");
				OperatorDropDownListArray[i].ID = ddOperator_IdPrefix + id;

				// insert operators into select
				AddCAMLOperators(OperatorDropDownListArray[i], testHasSettings ? "" + ((int) settingsObj.Operator) : "0");


				// Set value in hidden field when assemblig test query so no need to have this txt box
				Page.ClientScript.RegisterHiddenField("hi_ddPropTest_" + id, this.testHasSettings ? "" + ((int) settingsObj.Operator) : "0");// String Gets set because otherwise if state(selection value) is JavaScript will enter undefined and throw an error. It is the drop down list that gets disabled. 

				// Passes the hidden field's variable so the script can copy the chosen operator
				// number into "hi_ddPropTest_" plus the index.
				string ddPropTestOnChange = String.Format("onChangeOperator(this, {0});", "h_ddPropTest_" + id);
				OperatorDropDownListArray[i].Attributes.Add("onchange", ddPropTestOnChange);

				propAndValueSpanArray[i].Controls.Add(OperatorDropDownListArray[i]);
				propAndValueSpanArray[i].Controls.Add(new LiteralControl(nonBreakingSpace.Text));

				// Unlike the selects, the text box posts its own value, and SaveTextFieldAnswer
				// finds it by the "tbPropValue_" suffix.
				PropValueTextBoxArray[i] = new TextBox();
				PropValueTextBoxArray[i].ID = tbPropValue_IdPrefix + id;
				if (testHasSettings) PropValueTextBoxArray[i].Text = settingsObj.Value;

				propAndValueSpanArray[i].Controls.Add(PropValueTextBoxArray[i]);

				noBreakWrapperDiv.Controls.Add(propAndValueSpanArray[i]);
				noBreakWrapperDiv.Controls.Add(new LiteralControl(nonBreakingSpace.Text));

				#endregion

				#region Second And&Or

				secondAndOrSpanArray[i] = new HtmlGenericControl("span");
				secondAndOrSpanArray[i].ID = secondSpanAndOr_IdPrefix + id;

				AndOrInnerDropDownListArray[i] = new HtmlGenericControl("select");
				AndOrInnerDropDownListArray[i].ID = ddSecondAndOr_IdPrefix + id; ;

				// insert 'And' and 'Or' into select
				AddAndOrListItems(AndOrInnerDropDownListArray[i], testHasSettings ? settingsObj.AndOrRight : null);

				Page.ClientScript.RegisterHiddenField("hi_ddSecondAndOr_" + id, this.testHasSettings ? settingsObj.AndOrRight : "None"); // Btn value is overwritten in grey out js

				// The last argument names the next row's left And/Or span; the last row passes the
				// literal null because no next row exists.
				string ddSecondAndOrOnChange = String.Format("onChangeSecondAndOr(this, {0} , {1}, {2}, {3});",
						("h_ddSecondAndOr_" + id),
						id,
						(addLink_IdPrefix + id),
						i + 1 < maxTests ? (firstSpanAndOr_IdPrefix + nextId) : "null");
				AndOrInnerDropDownListArray[i].Attributes.Add("onchange", ddSecondAndOrOnChange);

				if (testHasSettings && i + 1 < (fieldSettings.Count - 1)) { AndOrInnerDropDownListArray[i].Disabled = true; } // Disable if previous test is saved and it's And or Or flag is set for next tst
				if (i + 1 == maxTests) { secondAndOrSpanArray[i].Attributes.Add("style", "visibility:hidden"); } // # last test rpw then we hide the option from having a 'and/or' or the next test


				secondAndOrSpanArray[i].Controls.Add(AndOrInnerDropDownListArray[i]);
				noBreakWrapperDiv.Controls.Add(secondAndOrSpanArray[i]);
				noBreakWrapperDiv.Controls.Add(new LiteralControl(nonBreakingSpace.Text));

				#endregion

				#region Plus and minus links

				// Each row owns one plus/minus span. The add link reveals the next row, and the
				// remove link hides this one and reopens the previous row's span.
				HtmlGenericControl spanPlusMinus = new HtmlGenericControl("span");
				spanPlusMinus.ID = spanPlusMinus_IdPrefix + id;

				AddLinkArray[i] = new HtmlGenericControl("a");
				AddLinkArray[i].ID = addLink_IdPrefix + id;
				// Arguments name this row's and the next row's controls, and for two of them the
				// row after that. They are passed by position, so their order must match
				// DisplayNextTest in the script.
				AddLinkArray[i].Attributes.Add("href", String.Format("javascript:DisplayNextTest({0}, {1} , {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11});",
													i + 1 < maxTests ? (testRow_IdPrefix + nextId) : "null",
													i + 1 < maxTests ? (firstSpanAndOr_IdPrefix + id) : "null",
													i + 1 < maxTests ? (spanPropAndValue_IdPrefix + nextId) : "null",
													i + 1 < maxTests ? (secondSpanAndOr_IdPrefix + nextId) : "null",
													(spanPlusMinus_IdPrefix + id),
													i + 1 < maxTests ? (spanPlusMinus_IdPrefix + nextId) : "null",
													i + 1 < maxTests ? (tbPropReqValidator_IdPrefix + nextId) : "null",
													i + 2 < maxTests ? (testRow_IdPrefix + (i + 2)) : "null",
													i + 2 < maxTests ? (firstSpanAndOr_IdPrefix + (i + 2)) : "null",
													i + 1 < maxTests ? (ddSecondAndOr_IdPrefix + id) : null,
													i + 1 < maxTests ? ("h_ddPropAndOr_" + id) : null,
													"h_ddSecondAndOr_" + id)); // Order is important, must match js.
				HtmlGenericControl img1 = new HtmlGenericControl("img");
				img1.Attributes.Add("src", "/_layouts/images/rau/add.png");
				img1.Attributes.Add("title", "Add answer test...");

				AddLinkArray[i].Controls.Add(img1);
				// The add link starts hidden; the client script decides when to show it.
				AddLinkArray[i].Attributes.Add("style", "visibility:hidden");
				spanPlusMinus.Controls.Add(AddLinkArray[i]);
				spanPlusMinus.Controls.Add(new LiteralControl(nonBreakingSpace.Text));


				RemoveLinkArray[i] = new HtmlGenericControl("a");
				RemoveLinkArray[i].ID = minusLink_IdPrefix + id;
				// Arguments are passed by position to RemoveThisTest. Row 0 passes the literal
				// null for the previous row's span and second And/Or select.
				RemoveLinkArray[i].Attributes.Add("href", String.Format("javascript:RemoveThisTest({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8});",
													testRow_IdPrefix + id,
													i > 0 ? (spanPlusMinus_IdPrefix + (i - 1).ToString()) : "null",
													tbPropReqValidator_IdPrefix + id,
													firstSpanAndOr_IdPrefix + id,
													i + 1 < maxTests ? (firstSpanAndOr_IdPrefix + nextId) : "null",
													spanPropAndValue_IdPrefix + id,
													secondSpanAndOr_IdPrefix + id,
													i > 0 ? (ddSecondAndOr_IdPrefix + (i - 1).ToString()) : "null",
													(spanPlusMinus_IdPrefix + id))); // Order is important, must match js.
				HtmlGenericControl img2 = new HtmlGenericControl("img");
				img2.Attributes.Add("src", "/_layouts/styles/rau/images/minus.png");
				img2.Attributes.Add("title", "Remove this answer test...");
				// Row 0 cannot be removed, so its minus link is never shown.
				if (i == 0) RemoveLinkArray[i].Attributes.Add("style", "visibility:hidden");

				RemoveLinkArray[i].Controls.Add(img2);
				spanPlusMinus.Controls.Add(RemoveLinkArray[i]);

				// Only the last saved test (or the first test when nothing is saved) shows its plus and minus links
				if ((testsHaveSettings && i != fieldSettings.Count - 2) || (!testsHaveSettings && i > 0))
					spanPlusMinus.Attributes.Add("style", "display:none");
				noBreakWrapperDiv.Controls.Add(spanPlusMinus);

				#endregion

				#region Answer Value required Validator

				PropTBReqValidatorArray[i] = new RequiredFieldValidator();
				PropTBReqValidatorArray[i].ID = tbPropReqValidator_IdPrefix + id;
				// The validator is on for row 0 and for saved rows. Hidden blank rows start with
				// it off, so an empty box in them does not stop the postback.
				PropTBReqValidatorArray[i].Enabled = i != 0 && !testHasSettings ? false : true;
				PropTBReqValidatorArray[i].ControlToValidate = PropValueTextBoxArray[i].ClientID;
				PropTBReqValidatorArray[i].ErrorMessage = "*";
				PropTBReqValidatorArray[i].Display = ValidatorDisplay.Dynamic;
				PropTBReqValidatorArray[i].SetFocusOnError = true;

				noBreakWrapperDiv.Controls.Add(PropTBReqValidatorArray[i]);
				#endregion


				// For unsaved rows only the first one after the saved rows is shown, and only its
				// And/Or select. With two saved tests, row 2 shows just that select and rows 3 to
				// 19 stay hidden. With none saved, row 1 plays that part.
				if (!this.testHasSettings && i > 0)
				{
					if
					(
						(!testsHaveSettings && i == 1) // If it is the first test and there are no saved settings. Make it visible
						|| prevTestHasSettings
					) testRow.Attributes.Add("style", "display:block");
					else testRow.Attributes.Add("style", "display:none");

					// The operator, value and second And/Or spans stay hidden until the script
					// reveals them after an And/Or choice.
					firstAndOrSpanArray[i].Attributes.Add("style", "display:inline");
					propAndValueSpanArray[i].Attributes.Add("style", "display:none");
					secondAndOrSpanArray[i].Attributes.Add("style", "display:none");
				}



				testRow.Controls.Add(noBreakWrapperDiv);

				// Rows are added in index order under answerPanel, which is where Vars looks them
				// up by ID.
				answerPanel.Controls.Add(testRow);


				// Carried to the next pass so that only the first row after the last saved one is
				// shown.
				this.prevTestHasSettings = this.testHasSettings;
			}


		}

		/// <summary>
		/// The selected value is compared with the option value, not the text, so a stored "None"
		/// selects the blank option and null selects nothing.
		/// </summary>
		private void AddAndOrListItems(HtmlGenericControl andOrDd, string selected = null)
		{
			foreach (string andOr in AndOrOptions)
			{
				HtmlGenericControl option = new HtmlGenericControl("option");
				var value = String.IsNullOrEmpty(andOr) ? "None" : andOr;
				option.Attributes.Add("value", String.IsNullOrEmpty(andOr) ? "None" : andOr);
				option.InnerText = andOr;
				if (selected != null)
					if (value == selected) option.Attributes.Add("selected", "selected");

				andOrDd.Controls.Add(option);
			}
		}

		/// <summary>
		/// Each option value is the enum integer: "Does not equal" becomes Does_not_equal, which is
		/// 1. The default "0" selects Equals.
		/// </summary>
		private void AddCAMLOperators(HtmlGenericControl operatorDd, string selected = null)
		{
			foreach (var op in strarrCAMLTextOperators)
			{
				HtmlGenericControl option = new HtmlGenericControl("option");
				string value = ((int)(CAMLTextOperators)Enum.Parse(typeof(CAMLTextOperators), op.Replace(' ', '_'))).ToString();
				option.Attributes.Add("value", value);
				option.InnerText = op;
				if (selected != null)
					if (value == selected) option.Attributes.Add("selected", "selected");

				operatorDd.Controls.Add(option);
			}
		}



		/// <summary>
		/// Adds the question title, its type text and a usage note to answerDescriptionPanel, which
		/// must already be found.
		/// </summary>
		private void AddFieldTypeAndQuestion()
		{
			Panel questionTitlePanel = new Panel();
			LiteralControl qt = new LiteralControl();
			qt.Text = this.targetField.Title;
			questionTitlePanel.Controls.Add(qt);
			this.answerDescriptionPanel.Controls.Add(questionTitlePanel);

			HtmlGenericControl br = new HtmlGenericControl("br");
			this.answerDescriptionPanel.Controls.Add(br);

			Panel questionTypePanel = new Panel();
			LiteralControl qtype = new LiteralControl();
			// TypeAsString "Text" parses to 0, which shows "Single line of text ".
			qtype.Text = String.Format("<b>Type:</b><br /><br /> {0}", this.questionTypeDescriptions[(int)Enum.Parse(typeof(surveyFieldTypes), this.targetField.TypeAsString)]);
			questionTypePanel.Controls.Add(qtype);
			this.answerDescriptionPanel.Controls.Add(questionTypePanel);

			br = new HtmlGenericControl("br");
			this.answerDescriptionPanel.Controls.Add(br);

			Panel noteOnTestPanel = new Panel();
			LiteralControl note = new LiteralControl();
			note.Text = "<b>Note:</b><br /><br />If you have modified the expected answers, the 'Test Answer' button will disable. You must click OK to save the changes and click 'Edit expected answers' to be able to test the expected answers.";
			noteOnTestPanel.Controls.Add(note);
			this.answerDescriptionPanel.Controls.Add(noteOnTestPanel);
		}

		/// <summary>
		/// Operates Button.OnClick() in order to test expected and existing answer settings in conjunction with hidden field web control: _TestIndex that contains the index amount of tests
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		protected void BtnTestAnswer_Click(object sender, EventArgs e)
		{
			this.EnsureChildControls(); // otherwise control values retirn null

			// Save before testing
			this.btnTestDataExecuting = true;
			// With the flag set, BtnSave_Click saves and updates the answers list, then returns
			// before closing the dialog or redirecting. The test therefore runs against the
			// settings just posted.
			this.BtnSave_Click(null, null);
			this.btnTestDataExecuting = false;

			// Reread because the save path also sets targetField; this branch repeats the
			// field-type check for testing.
			targetField = this.List.Fields.GetFieldByInternalName(fieldInternalName);
			string fieldType = targetField.TypeAsString;

			switch (fieldType)
			{
				case "Text":
					this.TestTextFieldAnswer();
					break;
				default:
					throw new Exception("BtnTestAnswer_Click field type " + targetField.TypeAsString + " not coded for");
			}

		}



		protected void BtnSave_Click(object sender, EventArgs e)
		{
			this.EnsureChildControls(); // otherwise control values return null

			// The field must still exist on the list, or the save cannot go on.
			targetField = this.List.Fields.GetFieldByInternalName(fieldInternalName);
			string fieldType = targetField.TypeAsString;

			switch (fieldType)
			{
				case "Text":
					this.SaveTextFieldAnswer();
					break;
				default:
					throw new Exception("BtnSave_Click field type " + targetField.TypeAsString + " not coded for");
			}

			// Runs after the settings are written, so the new "rauAnswer_" key already exists when
			// columns are added.
			this.CreateOrUpdateAnswersList();

			// A save started by the Test button stops here and leaves the page to render the test
			// result.
			if (btnTestDataExecuting) return;

			if (this.IsDialogMode)
			{
				// In a dialog, the flushed script closes the popup. btnSaveExiting makes
				// OnPreRender skip rebuilding the form for this response.
				Context.Response.Write("<script type='text/javascript'>window.frameElement.commitPopup();</script>");
				Context.Response.Flush();
				btnSaveExiting = true;
			}
			else
			{
				// Outside a dialog the user is sent on: UseSource follows a "Source" query-string
				// value when present, otherwise AllItems.aspx.
				SPUtility.Redirect("AllItems.aspx", SPRedirectFlags.UseSource | SPRedirectFlags.Static | SPRedirectFlags.CheckUrl, Context);
			}

		}

		/// <summary>
		/// The answers list is titled with the survey list's ID string, so TryGetList finds it by
		/// that title. It is created only when missing.
		/// </summary>
		private void CreateOrUpdateAnswersList()
		{
			using (SPSite elevatedSite = new SPSite(Site.ID))
				using (SPWeb elevatedWeb = elevatedSite.OpenWeb(Web.ID))
				{

					var answersList = Web.Lists.TryGetList(this.List.ID.ToString());
					if (answersList == null)
					{
						answersList = CreateAnswersList(elevatedWeb, this.List);
					}

					// Every property key starting with "rauAnswer_" gets a choice column named by
					// the full key, one per configured question. Keys starting with
					// "rauAnswerTestData_" do not match, because the character after "rauAnswer"
					// differs.
					foreach (DictionaryEntry s in this.List.RootFolder.Properties)
					{
						if (s.Key.GetType().Name == "String" && ((string)s.Key).StartsWith("rauAnswer_"))
						{
							AddAnswerChoiceField(answersList, (string)s.Key);
						}
					}

				}


		}

		// Create a list with one field in a site.
		internal static SPList CreateAnswersList(SPWeb elevatedWeb, SPList survey)
		{

			// The new generic list takes the survey ID as its title and "rau Answers for:" plus
			// the survey title as its description, and is hidden from navigation.
			SPListTemplateType tChoice = new SPListTemplateType();
			tChoice = SPListTemplateType.GenericList;
			Guid id = elevatedWeb.Lists.Add(survey.ID.ToString(), "rau Answers for: " + survey.Title, tChoice);
			SPList theList = elevatedWeb.Lists[id];
			theList.Hidden = true;

			// Register the event handler. 
			// Hook up to the event handler so that the SPList does not skip any events
			// since this is just making a change to a list event after the list has been
			// created, but should happen well before any documents are created. 

			SPEventReceiverDefinition artEventReceiver = survey.EventReceivers.Add();
			// The four receivers are added to the survey, not to the new list, and all point at
			// the same class for ItemAdded, ItemUpdated, ItemDeleted and ItemAdding. Each Add
			// makes a new definition, and this method runs only when the answers list is missing.
			artEventReceiver.Name = "Zenvera.Service.EventReceivers.Surveys";
			artEventReceiver.Type = SPEventReceiverType.ItemAdded;
			artEventReceiver.Assembly = "Zenvera.Service, Version=1.0.0.0, Culture=neutral, PublicKeyToken=b1ab67b1ecdf2fcd";
			artEventReceiver.Class = "Zenvera.Service.EventReceivers.Surveys";
			artEventReceiver.Synchronization = SPEventReceiverSynchronization.Synchronous;
			artEventReceiver.Update();


			SPEventReceiverDefinition artEventReceiver2 = survey.EventReceivers.Add();
			artEventReceiver2.Name = "Zenvera.Service.EventReceivers.Surveys";
			artEventReceiver2.Type = SPEventReceiverType.ItemUpdated;
			artEventReceiver2.Assembly = "Zenvera.Service, Version=1.0.0.0, Culture=neutral, PublicKeyToken=b1ab67b1ecdf2fcd";
			artEventReceiver2.Class = "Zenvera.Service.EventReceivers.Surveys";
			artEventReceiver2.Synchronization = SPEventReceiverSynchronization.Synchronous;
			artEventReceiver2.Update();


			SPEventReceiverDefinition artEventReceiver3 = survey.EventReceivers.Add();
			artEventReceiver3.Name = "Zenvera.Service.EventReceivers.Surveys";
			artEventReceiver3.Type = SPEventReceiverType.ItemDeleted;
			artEventReceiver3.Assembly = "Zenvera.Service, Version=1.0.0.0, Culture=neutral, PublicKeyToken=b1ab67b1ecdf2fcd";
			artEventReceiver3.Class = "Zenvera.Service.EventReceivers.Surveys";
			artEventReceiver3.Synchronization = SPEventReceiverSynchronization.Synchronous;
			artEventReceiver3.Update();

			SPEventReceiverDefinition artEventReceiver4 = survey.EventReceivers.Add();
			artEventReceiver4.Name = "Zenvera.Service.EventReceivers.Surveys";
			artEventReceiver4.Type = SPEventReceiverType.ItemAdding;
			artEventReceiver4.Assembly = "Zenvera.Service, Version=1.0.0.0, Culture=neutral, PublicKeyToken=b1ab67b1ecdf2fcd";
			artEventReceiver4.Class = "Zenvera.Service.EventReceivers.Surveys";
			artEventReceiver4.Synchronization = SPEventReceiverSynchronization.Synchronous;
			artEventReceiver4.Update();


			// change default Title field to not required
			SPField titleField = theList.Fields["Title"];
			// Title is made optional so items can be added without one.
			titleField.Required = false;
			titleField.Update();


			// Add new fields to the list
			theList.Fields.Add("_SurveyID", SPFieldType.Number, false);

			// We will cast to a SPFieldNumber object so that the Indexed property can be accessed
			// if Visual Studio casts this call to a SPField object then the Indexed property will
			// not be accessible
			SPFieldNumber field = (SPFieldNumber)(theList.Fields["_SurveyID"]);
			// _SurveyID is required and indexed, so items can be found by survey ID.
			field.Required = true;
			field.Indexed = true;
			field.Update();


			// Commits the Hidden flag set on the list above.
			theList.Update();

			return theList;
		}


		private void AddAnswerChoiceField(SPList answersList, string key)
		{
			// Returns early when the column exists, so repeated saves add each question's column
			// only once.
			if (answersList.Fields.ContainsField(key)) return;
			answersList.Fields.Add(key, SPFieldType.Choice, false);
			SPFieldChoice choiceField = (SPFieldChoice)answersList.Fields[key];
			// New rows default to "Not answered" until set to Yes or No.
			choiceField.Choices.AddRange(new string[] { "Yes", "No", "Not answered" }); // adding choices
			choiceField.DefaultValue = "Not answered";
			choiceField.Update();
		}


		#region TextFieldMethods

		private void SaveTextFieldAnswer()
		{
			// _TestIndex is the index of the last test, so testCount + 1 tests are read; a missing
			// or non-numeric value makes int.Parse throw.
			int testCount = int.Parse(Page.Request.Form["_TestIndex"]);
			if (testCount < 0 || testCount >= maxTests) throw new Exception("Test index out of range.");
			int formInputCount = 0;
			// Each test contributes the four posted values matched below. The expected total is
			// the tests times the answerDataForTextField name count less one, and the final check
			// needs the two to agree.
			int formInputExpected = (testCount + 1) * (Enum.GetNames(typeof(answerDataForTextField)).Length - 1);

			for (int i = 0; i < testCount + 1; i++)
			{
				string idPostFix = i.ToString();

				// Posted names carry naming-container prefixes, so keys are matched by suffix,
				// scanning from the last key to the first.
				for (int j = Page.Request.Form.Keys.Count - 1; j >= 0; j--)
				{
					if (Page.Request.Form.Keys[j].EndsWith("hi_ddPropTest_" + idPostFix))
					{
						this.input_Operator[i] = Page.Request.Form[j];
						formInputCount++;
					}
					else if (Page.Request.Form.Keys[j].EndsWith(tbPropValue_IdPrefix + idPostFix))
					{
						this.input_Value[i] = Page.Request.Form[j];
						formInputCount++;
					}
					else if (Page.Request.Form.Keys[j].EndsWith("hi_ddPropAndOr_" + idPostFix))
					{
						this.input_AndOrLeft[i] = Page.Request.Form[j];
						formInputCount++;
					}
					else if (Page.Request.Form.Keys[j].EndsWith("hi_ddSecondAndOr_" + idPostFix))
					{
						this.input_AndOrRight[i] = Page.Request.Form[j];
						formInputCount++;
					}

					// The counter runs across all tests, so this early exit can only fire while
					// reading the last test.
					if (formInputCount == formInputExpected) break;
				}
			}

			// Fewer matched values than expected means the post lacks a row's hidden fields or
			// text box.
			if (formInputCount != formInputExpected) throw new Exception("Too few form input fields found?");


			// Slot 0 stays empty. With _TestIndex "1", two tests fill slots 1 and 2, each with
			// "AndOrLeft^#Operator^#Value^#AndOrRight".
			SPFieldMultiColumnValue multiValue = new SPFieldMultiColumnValue(testCount + 2); // First field not used due to first field not needing and or OR ControlId
			for (var key = 1; key < testCount + 2; key++) // Shifted on by one to avoid first test having field values
			{
				var settings = string.Format("{0}^#{1}^#{2}^#{3}", this.input_AndOrLeft[key - 1], this.input_Operator[key - 1], this.input_Value[key - 1], this.input_AndOrRight[key - 1]);
				multiValue[key] = settings;
			}
			// This is the value AddControlsForTextFieldQuestionAnswer parses on the next render.
			// Root-folder Update persists the property bag.
			this.List.RootFolder.Properties["rauAnswer_" + fieldInternalName] = multiValue.ToString();
			this.List.RootFolder.Update();

		}


		private void TestTextFieldAnswer()
		{
			// The temporary survey name includes the current user's ID, so different users testing
			// at the same time use separate lists.
			string tempSurveyName = String.Format("rauTemporarySurvey_{0}", Web.CurrentUser.ID);
			Guid testSurveyId = Guid.Empty;

			// The posted test data is saved under the test-data key for this field before the test
			// runs.
			this.List.RootFolder.Properties[testDataKey + fieldInternalName] = this.GetTestData("tbTestData");
			this.List.RootFolder.Update();

			string testData = this.GetTestData("tbTestData");

			// The temporary survey is created, filled and deleted under elevated privileges, using
			// a web opened inside the delegate.
			SPSecurity.RunWithElevatedPrivileges(delegate()
				{
					using (SPSite elevatedSite = new SPSite(Site.ID))
						using (SPWeb elevatedWeb = elevatedSite.OpenWeb(Web.ID))
						{
							// Permits list changes on the elevated web during this request.
							elevatedWeb.AllowUnsafeUpdates = true;
							try
							{
								SPList testSurvey = elevatedWeb.Lists.TryGetList(tempSurveyName);
								// A survey left over from an earlier test by the same user is
								// removed before a new one is made.
								if (testSurvey != null) testSurvey.Delete();

								testSurveyId = elevatedWeb.Lists.Add(tempSurveyName, "Lēgeris Answer test survey", SPListTemplateType.Survey);

								testSurvey = elevatedWeb.Lists[testSurveyId];
								testSurvey.OnQuickLaunch = false;


								SPField originalSurveyField = this.List.Fields.GetFieldByInternalName(this.fieldInternalName);
								// A text field with the original question's title is added; Add
								// returns the new field's internal name, which may differ from the
								// original's.
								string field = testSurvey.Fields.Add(originalSurveyField.Title, SPFieldType.Text, false);
								testSurvey.Update();

								SPField surveyField = testSurvey.Fields.GetFieldByInternalName(field);

								SPListItem item = testSurvey.Items.Add();
								// The temporary survey holds exactly one item, with the test data
								// as its answer.
								item[surveyField.Id] = this.GetTestData("tbTestData");
								item.Update();

								SPListItem survey = testSurvey.Items[0];

								SPQuery query = new SPQuery();
								// The CAML is built from the original question's saved settings.
								// Every occurrence of its internal name is then replaced with the
								// temporary field's name, so the query targets the test item.
								query.Query = CAMLGen.GetCAMLforTextFieldAnswer2(this.fieldInternalName, this.List).Replace(fieldInternalName, field);

								SPListItemCollection retCol = testSurvey.GetItems(query);


								// Any returned item means the single test answer met the tests; an
								// empty result means no match.
								if (retCol.Count == 0)
								{
									lblTestResult.Text = "No match";
									lblTestResult.Attributes.Add("style", "background: url('/_LAYOUTS/STYLES/RAU/Images/Cross.png') no-repeat 0% 50%;  padding: 6px 0 5px 30px; font-weight:bold");
									this.placeHolderMain.Controls.Add(lblTestResult);

								}
								else
								{
									lblTestResult.Text = "Match";
									lblTestResult.Attributes.Add("style", "background: url('/_LAYOUTS/STYLES/RAU/Images/Check.png') no-repeat 0% 50%; padding: 6px 0 5px 30px; font-weight:bold");
									this.placeHolderMain.Controls.Add(lblTestResult);

								}


							}
							finally
							{
								// The finally block deletes the temporary survey even when
								// building or running the query throws.
								elevatedWeb.Lists[testSurveyId].Delete();
							}
						}
				});



		}



		/// <summary>
		/// Returns the value of the last posted key ending with controlName, and throws when no
		/// such key was posted.
		/// </summary>
		private string GetTestData(string controlName)
		{
			for (int j = Page.Request.Form.Keys.Count - 1; j >= 0; j--)
			{
				if (Page.Request.Form.Keys[j].EndsWith(controlName))
				{
					return Page.Request.Form[j];
				}
			}

			throw new ArgumentNullException(String.Format(" GetTestData() control: {0} input not found", controlName));

		}



		#endregion


	}
}
