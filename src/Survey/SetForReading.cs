/*
 * Turns on answer checking for a survey list once the user confirms. CreateChildControls only
 * requires the main placeholder, and OnPreRender adds a confirm script for the page. btnOK_Click
 * registers the survey with the service and stamps the list's root folder with the current UTC
 * time. It then creates the answers list named after the survey's id if none exists, and either
 * closes the dialog or redirects.
 */
using System;
using System.Collections.Generic;



namespace Zenvera.Service.Survey
{
    using Zenvera.Service.Administration;
    using Zenvera.Service.Helpers;
    using Microsoft.BusinessData.Runtime;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.ApplicationPages;
    using Microsoft.SharePoint.Taxonomy;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.WebControls;
    using System.Web;
    using System.Web.UI.WebControls;
    using TK.SPTools.CAMLBuilder;
    using System.Web.UI;

    public class SetForReading : ListPageBase
    {

        public static TraceDetails traceDetails = null;
        private static Object _lock = new Object();

        private RAULogger rauLogger;

        public SetForReading ()
        {
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);
        }


        /// <summary>
        /// Found in CreateChildControls; if it is missing an SPException is thrown.
        /// </summary>
        Control placeHolderMain;

        /// <summary>
        /// Finds a control by id in the given control, the given master page or the page.
        /// </summary>
        /// <returns>The id followed by a space when the control is not found, otherwise an empty string.</returns>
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

        protected override void CreateChildControls()
        {
            String failed2Find = FindControl(out placeHolderMain, "placeHolderMain", Page.Master);
            if (!String.IsNullOrEmpty(failed2Find)) throw new SPException(" rauSetSurveyAnswer.aspx controls not found: " + failed2Find);
        }

        /// <summary>
        /// Set in OnInit only on the first request and created anew in btnOK_Click, since OnInit
        /// returns early on the postback that runs the click.
        /// </summary>
        ZenveraForSharePointServiceClient client;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            if (Page.IsPostBack) return;

            Type type = GetType();
            client = new ZenveraForSharePointServiceClient();

            string lastError = null;
            string message = "";
            try { if (client != null) client.HelloWorld(); }
            catch (Exception ex) { lastError = ex.Message; }

            if (client == null || !String.IsNullOrEmpty(lastError))
            {
                message = "ERROR: Lēgeris service application is not available. ";
                if (client == null) message += " (ZenveraServiceApplicationProxy == null)";
                message += lastError;
                try { Diagnostics.LogToOperations(message, 6800, Microsoft.SharePoint.Administration.EventSeverity.Warning, ref rauLogger, traceDetails); }
                catch (Exception ex) { message += ex.Message + " " + ex.StackTrace; }
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // confirmSet returns the user's choice, so a client click handler that returns it can
            // cancel the action.
            string scriptBlock = "<script type=\"text/javascript\">\n";
            scriptBlock += "function confirmSet() {\n";
            scriptBlock += "    return confirm('Once enabled this action cannot be undone!\\n\\nAre your sure?');\n";
            scriptBlock += "}\n";
            scriptBlock += "</script>\n";

            // The key "rauConfirmset" is checked before registering, so the script is added once
            // per request.
            if (!Page.ClientScript.IsClientScriptBlockRegistered("rauConfirmset"))
                Page.ClientScript.RegisterStartupScript(typeof(string), "rauConfirmset", scriptBlock);

        }

        protected void btnOK_Click(object sender, EventArgs e)
        {
            // Runs CreateChildControls first if it has not run, so a missing placeholder throws
            // before any change is made.
            EnsureChildControls();
                        
            client = new ZenveraForSharePointServiceClient();
            client.RegisterrauEnabledSurvey(new Location(List));

            // The property key is the RAU_Survey name and its value the current UTC time; Update
            // saves it on the root folder.
            List.RootFolder.Properties[serviceConsts.RAUProperties.RAU_Survey.ToString()] = DateTime.Now.ToUniversalTime();
            List.RootFolder.Update();

            // Setup the question answers list for the populated answers.
            using (SPSite siteCollection = new SPSite(Site.ID))
            {
                using (SPWeb root = siteCollection.OpenWeb(Web.ID))
                {
                    SPList answersList = Web.Lists.TryGetList(List.ID.ToString());
                    // The answers list is named after the survey's id and created only when
                    // missing, so repeated clicks reuse it.
                    if (answersList == null)
                    {
                        //  Create a new list for the survey answers
                        answersList = SetAnswer.CreateAnswersList(root, List);
                    }
                }
            }

            // In a dialog, the written script commits the popup; otherwise the redirect goes to
            // AllItems.aspx relative to the layouts page, with a Source parameter taking
            // precedence.
            if (IsDialogMode)
            {
                Context.Response.Write("<script type='text/javascript'>window.frameElement.commitPopup();</script>");
                Context.Response.Flush();
            }
            else
            {
                SPUtility.Redirect("AllItems.aspx", SPRedirectFlags.UseSource | SPRedirectFlags.RelativeToLayoutsPage, Context);
            }
        }
    }
}
