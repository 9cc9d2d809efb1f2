using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace Zenvera.Service.Controls
{
    /// <summary>
    /// Rendered into the page head. During PreRender it walks the page's web parts and queues
    /// script references and client variables for them through the page's ScriptManager.
    /// </summary>
    public sealed class AdditionalPageHeadDelegate : WebControl
    {
        static List<string> rauPagesForJQUery = new List<string>() { "_layouts_rausetsurveyanswer_aspx" };
        bool jqueryDone;
        /// <summary>
        /// Per-request flags, so each web part type queues its scripts once even when the page
        /// holds several instances of it.
        /// </summary>
        bool rauNotificationsSummaryWebPartDone, lfsUsersAndGroupsWebPartDone, lfsActiveNotificationsWebPartDone,lfsLicensingWebPartDone;

        System.Web.UI.ScriptManager scriptManager; //Need to control page resources even when the page receives an 401

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            //make sure that we are not messing-up with the standard behavious
            bool b = Microsoft.SharePoint.SPSecurity.CatchAccessDeniedException;
            // With the flag off, access-denied errors surface as exceptions that the empty catch
            // below absorbs, instead of SharePoint redirecting to its access-denied page. The
            // previous value is put back in finally.
            Microsoft.SharePoint.SPSecurity.CatchAccessDeniedException = false;

            // This is null when the page has no ScriptManager. ProcessWebPart then throws, and the
            // catch ends the pass with nothing registered, including the fallback below.
            scriptManager = System.Web.UI.ScriptManager.GetCurrent(Page);
            try
            {
                ProcessWebParts();
                // Fallback so a page without any of the handled web parts still gets jQuery and
                // the base scripts once.
                if (jqueryDone == false)
                {
                    addDollarRAU(scriptManager, ref jqueryDone);
                }
            }
            catch
            {
            }
            finally
            {
                Microsoft.SharePoint.SPSecurity.CatchAccessDeniedException = b;
            }
        }

        /// <summary>
        /// Only child controls are written; everything this control contributes goes out through
        /// the ScriptManager.
        /// </summary>
        protected override void Render(HtmlTextWriter output)
        {
            RenderChildren(output);
        }

        /// <summary>
        /// Called once per web part, and only the first matching type branch applies. Throws when
        /// there is no ScriptManager, which stops the remaining web parts too.
        /// </summary>
        void ProcessWebPart(System.Web.UI.WebControls.WebParts.WebPart wp)
        {
            if (scriptManager == null)
                throw new Exception("ScriptManager not found.");

            string clientScriptText = string.Empty;
            const string REF_JS_FILE_QUERY = "?ver={0}";

            if (wp is Microsoft.SharePoint.WebPartPages.ListFormWebPart)
            {
                if (Microsoft.SharePoint.SPContext.Current.List.RootFolder.Url.Contains("rausettings"))
                {
                    addDollarRAU(scriptManager, ref jqueryDone);
                }
            }

            else if (wp is Microsoft.SharePoint.WebPartPages.XsltListViewWebPart && Microsoft.SharePoint.SPContext.Current.List != null)
            {
                if (Microsoft.SharePoint.SPContext.Current.List.BaseType == SPBaseType.Survey
                    && System.Web.HttpContext.Current.Request.Path.Contains("overview.aspx"))
                {
                    // A root web's ServerRelativeUrl is "/", length 1. It is replaced by "" to
                    // avoid "//_layouts". Root gives
                    // "/_layouts/rauSurveyAnswersSummary.aspx?list={guid}", while "/sites/a" gives
                    // "/sites/a/_layouts/...". Format "B" wraps the id in braces.
                    clientScriptText = String.Format("var rauListId = '{0}/_layouts/rauSurveyAnswersSummary.aspx?list={1}';"
                        , (Microsoft.SharePoint.SPContext.Current.Web.ServerRelativeUrl.Length == 1 ? "" : Microsoft.SharePoint.SPContext.Current.Web.ServerRelativeUrl)
                        , Microsoft.SharePoint.SPContext.Current.List.ID.ToString("B"));

                    clientScriptText += "var rauEnabled = ";
                    // Opens a database connection on every matching request.
                    clientScriptText += (DoesSiteUseZenvera()) ? "true;" : "false;";
                    clientScriptText += "var rauSurvey = ";
                    clientScriptText += Microsoft.SharePoint.SPContext.Current.List.RootFolder.Properties.ContainsKey(serviceConsts.RAUProperties.RAU_Survey.ToString()) ? "true;" : "false;";

                    // The helper's result already ends in ";", so the block stays a valid sequence
                    // of statements.
                    clientScriptText += "var rauSurveyUsedByNotificationCycle = " + HasSurveyBeenUsedByNotificationCycle();

                    // jQuery and the base scripts are queued before rauGraphicalSummary.js.
                    // ScriptManager emits references in the order they were added.
                    addDollarRAU(scriptManager, ref jqueryDone);

                    System.Web.UI.ScriptReference s = new System.Web.UI.ScriptReference();
                    s.Path = string.Format("/_layouts/rauGraphicalSummary.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
                    scriptManager.Scripts.Add(s);

                   
                }
                else if (Microsoft.SharePoint.SPContext.Current.List.BaseType == SPBaseType.DocumentLibrary)
                {
                    // Format "D" gives the hyphenated id without braces, unlike the "B" used for
                    // surveys.
                    clientScriptText = String.Format("var _rauListId = '{0}';"
                         , Microsoft.SharePoint.SPContext.Current.List.ID.ToString("D"));

                    addDollarRAU(scriptManager, ref jqueryDone);
                }              
            }
            else if (wp is Zenvera.Service.WebControls.rauNotificationsSummaryWebPart)
            {
                if (!rauNotificationsSummaryWebPartDone)
                {
                    addDollarRAU(scriptManager, ref jqueryDone);                 
                    rauNotificationsSummaryWebPartDone = true;

                    //Add all the MVC bits to the page
                    System.Web.UI.ScriptReference s = new System.Web.UI.ScriptReference();
                    // angular.min.js is added first because the modules and controllers after it
                    // register on it, and add order is load order.
                    s.Path = string.Format("/_layouts/rauMVC/ajs/angular.min.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
                    scriptManager.Scripts.Add(s);

                    System.Web.UI.ScriptReference s2 = new System.Web.UI.ScriptReference();
                    s2.Path = string.Format("/_layouts/rauMVC/ajs/ui-bootstrap-pagination-tpls-0.10.0.min.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
                    scriptManager.Scripts.Add(s2);

                    System.Web.UI.ScriptReference s3 = new System.Web.UI.ScriptReference();
                    s3.Path = string.Format("/_layouts/rauMVC/ajs/angular-ui-bootstrap-modal.min.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
                    scriptManager.Scripts.Add(s3);

                    System.Web.UI.ScriptReference s4 = new System.Web.UI.ScriptReference();
                    s4.Path = String.Format("/_layouts/raumvc/ajs/d/googlechart.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
                    scriptManager.Scripts.Add(s4);

                    System.Web.UI.ScriptReference rauNotificationsSummaryDocModel = new System.Web.UI.ScriptReference();
                    rauNotificationsSummaryDocModel.Path = String.Format("/_layouts/raumvc/notificationssummary/m/documentid-model.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
                    scriptManager.Scripts.Add(rauNotificationsSummaryDocModel);

                    System.Web.UI.ScriptReference rauNotificationsSummaryCont1 = new System.Web.UI.ScriptReference();
                    rauNotificationsSummaryCont1.Path = String.Format("/_layouts/raumvc/notificationssummary/c/questionnaire-controller.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
                    scriptManager.Scripts.Add(rauNotificationsSummaryCont1);

                    System.Web.UI.ScriptReference rauNotificationsSummaryCont2 = new System.Web.UI.ScriptReference();
                    rauNotificationsSummaryCont2.Path = String.Format("/_layouts/raumvc/notificationssummary/c/document-summary-controller.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
                    scriptManager.Scripts.Add(rauNotificationsSummaryCont2);

                    System.Web.UI.ScriptReference rauNotificationsSummaryCont3 = new System.Web.UI.ScriptReference();
                    rauNotificationsSummaryCont3.Path = String.Format("/_layouts/raumvc/notificationssummary/c/document-chart-controller.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
                    scriptManager.Scripts.Add(rauNotificationsSummaryCont3);




                }
            }
            else if (wp is Zenvera.Service.WebControls.lfsActiveNotificationsWebPart)
            {
                if (!lfsActiveNotificationsWebPartDone)
                {
                    addDollarRAU(scriptManager, ref jqueryDone);
                    lfsActiveNotificationsWebPartDone = true;

                    System.Web.UI.ScriptReference s1 = new System.Web.UI.ScriptReference();
                    s1.Path = String.Format("/_layouts/rauMVC/ajs/angular.min.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
                    scriptManager.Scripts.Add(s1);

                    System.Web.UI.ScriptReference s2 = new System.Web.UI.ScriptReference();
                    s2.Path = String.Format("/_layouts/rauMVC/ajs/unique.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
                    scriptManager.Scripts.Add(s2);

                    System.Web.UI.ScriptReference s3 = new System.Web.UI.ScriptReference();
                    s3.Path = String.Format("/_layouts/rauMVC/ajs/ui-bootstrap-pagination-tpls-0.10.0.min.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
                    scriptManager.Scripts.Add(s3);

                    System.Web.UI.ScriptReference s11 = new System.Web.UI.ScriptReference();
                    s11.Path = String.Format("/_layouts/rau/nhpup_1.1.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
                    scriptManager.Scripts.Add(s11);

                    System.Web.UI.ScriptReference s4 = new System.Web.UI.ScriptReference();
                    s4.Path = String.Format("/_layouts/raumvc/activenotifications/app/active-notifications-application.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
                    scriptManager.Scripts.Add(s4);

                    System.Web.UI.ScriptReference s8 = new System.Web.UI.ScriptReference();
                    s8.Path = String.Format("/_layouts/raumvc/activenotifications/d/activeNotificationsDirective.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
                    scriptManager.Scripts.Add(s8);

                    System.Web.UI.ScriptReference s10 = new System.Web.UI.ScriptReference();
                    s10.Path = String.Format("/_layouts/raumvc/activenotifications/d/dropdownFilterDirective.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
                    scriptManager.Scripts.Add(s10);
                }
            }
            else if (wp is Zenvera.Service.WebControls.lfsUsersAndGroupsWebPart)
            {
                if (!lfsUsersAndGroupsWebPartDone)
                {
                    addDollarRAU(scriptManager, ref jqueryDone);
                    lfsUsersAndGroupsWebPartDone = true;

                    System.Web.UI.ScriptReference s1 = new System.Web.UI.ScriptReference();
                    s1.Path = String.Format("/_layouts/rauMVC/ajs/angular.min.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
                    scriptManager.Scripts.Add(s1);

                    System.Web.UI.ScriptReference s2 = new System.Web.UI.ScriptReference();
                    s2.Path = String.Format("/_layouts/rauMVC/ajs/ui-bootstrap-pagination-tpls-0.10.0.min.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
                    scriptManager.Scripts.Add(s2);

                    System.Web.UI.ScriptReference s3 = new System.Web.UI.ScriptReference();
                    s3.Path = String.Format("/_layouts/rauMVC/ajs/angular-ui-bootstrap-modal.min.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
                    scriptManager.Scripts.Add(s3);

                    System.Web.UI.ScriptReference s4 = new System.Web.UI.ScriptReference();
                    s4.Path = String.Format("/_layouts/raumvc/usersandgroups/c/usersAndGroups-controller.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
                    scriptManager.Scripts.Add(s4);                  
                }
            }
            else if (wp is Zenvera.Service.WebControls.lfsLicensingWebPart)
            {
                if (!lfsLicensingWebPartDone)
                {
                    addDollarRAU(scriptManager, ref jqueryDone);
                    lfsLicensingWebPartDone = true;

                    System.Web.UI.ScriptReference s1 = new System.Web.UI.ScriptReference();
                    s1.Path = String.Format("/_layouts/rauMVC/ajs/angular.min.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
                    scriptManager.Scripts.Add(s1);

                    System.Web.UI.ScriptReference s2 = new System.Web.UI.ScriptReference();
                    s2.Path = String.Format("/_layouts/rauMVC/ajs/ui-bootstrap-pagination-tpls-0.10.0.min.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
                    scriptManager.Scripts.Add(s2);

                    System.Web.UI.ScriptReference s3 = new System.Web.UI.ScriptReference();
                    s3.Path = String.Format("/_layouts/rauMVC/ajs/angular-ui-bootstrap-modal.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
                    scriptManager.Scripts.Add(s3);

                    System.Web.UI.ScriptReference s4 = new System.Web.UI.ScriptReference();
                    s4.Path = String.Format("/_layouts/raumvc/licensing/c/licensing-controller.min.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
                    scriptManager.Scripts.Add(s4);

                    System.Web.UI.ScriptReference s5 = new System.Web.UI.ScriptReference();
                    s5.Path = String.Format("/_vti_bin/rau/rauClientAccess.svc/JSConstants", Zenvera.Service.Helpers.lfsAssembly.Version);
                    scriptManager.Scripts.Add(s5);                   
                }
            }

            // Registered under the Page type and the key "rauListId". ScriptManager ignores a
            // repeat registration with the same type and key, so only the first list view web
            // part's variables reach the page.
            if (!String.IsNullOrEmpty(clientScriptText))
            {
                System.Web.UI.ScriptManager.RegisterClientScriptBlock(this, typeof(System.Web.UI.Page), "rauListId", clientScriptText, true);
            }
        }

        /// <summary>
        /// Shared by all branches through the ref flag, so jQuery and the base scripts are queued
        /// at most once per request. The flag is set only after every Add, so it stays false if one
        /// of them throws.
        /// </summary>
        internal static void addDollarRAU(System.Web.UI.ScriptManager Smgr, ref bool jqueryDone)
        {
            if (jqueryDone) return;
            const string REF_JS_FILE_QUERY = "?ver={0}";

            ScriptReference r = new ScriptReference();
            // No ver query here; the file name itself carries the jQuery version.
            r.Path = "/_layouts/rau/jquery-1.9.1.min.js";
            Smgr.Scripts.Add(r);

            System.Web.UI.ScriptReference s = new System.Web.UI.ScriptReference();
            s.Path = string.Format("/_layouts/rau/rau.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
            Smgr.Scripts.Add(s);

            System.Web.UI.ScriptReference s2 = new System.Web.UI.ScriptReference();
            s2.Path = string.Format("/_layouts/rauRibbon.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
            Smgr.Scripts.Add(s2);

            // The current list is checked for null here because the fallback in OnPreRender also
            // runs on pages outside a list.
            if ((SPContext.Current.List != null) && SPContext.Current.List.RootFolder.Url.Contains("rausettings"))
            {
                System.Web.UI.ScriptReference s4 = new System.Web.UI.ScriptReference();
                s4.Path = string.Format("/_layouts/rau/tinymce.min.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
                Smgr.Scripts.Add(s4);

                System.Web.UI.ScriptReference s3 = new System.Web.UI.ScriptReference();
                s3.Path = string.Format("/_layouts/rau/rauScripts.js" + REF_JS_FILE_QUERY, Zenvera.Service.Helpers.lfsAssembly.Version);
                Smgr.Scripts.Add(s3);
            }
            jqueryDone = true;
        }

        /// <summary>
        /// GetCurrentWebPartManager throws when the page has none. That case is treated as a page
        /// without web parts.
        /// </summary>
        private void ProcessWebParts()
        {
            System.Web.UI.WebControls.WebParts.WebPartManager wpm = null;
            try
            {
                wpm = System.Web.UI.WebControls.WebParts.WebPartManager.GetCurrentWebPartManager(Page);
            }
            catch
            { }
            if (wpm != null)
            {
                foreach (System.Web.UI.WebControls.WebParts.WebPart wp in wpm.WebParts)
                {
                    ProcessWebPart(wp);
                }
            }
        }

        /// <summary>
        /// True when Locations holds any row for the current site id; the IsCurrent value is not
        /// read, only whether a row exists. A failing query gives false, but a failing Open
        /// propagates to the catch in OnPreRender.
        /// </summary>
        bool DoesSiteUseZenvera()
        {
            bool b = false;
            ZenveraForSharePointServiceClient wf = new ZenveraForSharePointServiceClient();
            using (System.Data.SqlClient.SqlConnection sqlCon = new System.Data.SqlClient.SqlConnection(wf.GetServiceApplicationDatabaseConnectionString()))
            {
                sqlCon.Open();
                using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(
                    "SELECT TOP 1 IsCurrent FROM Locations WHERE SiteId = @SiteId"))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.Connection = sqlCon;
                    // The site id is sent as a hyphenated string, format "D".
                    cmd.Parameters.AddWithValue("@SiteId", Microsoft.SharePoint.SPContext.Current.Site.ID.ToString("D"));
                    try
                    {
                        using (System.Data.SqlClient.SqlDataReader dr2 = cmd.ExecuteReader())
                        {
                            if (dr2.HasRows)
                            {
                                b = true;
                            }
                            dr2.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return b;
        }

        string HasSurveyBeenUsedByNotificationCycle()
        {
            // Returns a JavaScript fragment, "true;" or "false;", that is appended directly to the
            // client script.
            string s = "false;";
            ZenveraForSharePointServiceClient wf = new ZenveraForSharePointServiceClient();
            string locationGuid = wf.GetLocationId(new Zenvera.Service.Helpers.Location(Microsoft.SharePoint.SPContext.Current.List));

            using (System.Data.SqlClient.SqlConnection sqlCon = new System.Data.SqlClient.SqlConnection(wf.GetServiceApplicationDatabaseConnectionString()))
            {
                sqlCon.Open();
                // The inner joins mean a survey counts only when its linked document exists and
                // has at least one email template.
                string szSQL = @"SELECT TOP(1) ShadowListLocationId FROM rauEnabledSurveys R INNER JOIN Documents D ON R.DocumentLocationId = D.LocationId INNER JOIN EmailTemplates ON D.Id = EmailTemplates.DocumentId WHERE (SurveyLocationId = @SurveyLocationId) AND (DocumentLocationId IS NOT NULL) ";

                using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(szSQL))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.Connection = sqlCon;
                    // ADO.NET reports a parameter with a null value as missing, so DBNull is sent
                    // instead. "= NULL" matches no rows, and the result is then "false;".
                    cmd.Parameters.AddWithValue("@SurveyLocationId", (object)locationGuid ?? DBNull.Value);
                    // Unlike DoesSiteUseZenvera, query errors are not caught here. They end the
                    // whole OnPreRender pass.
                    using (System.Data.SqlClient.SqlDataReader dr2 = cmd.ExecuteReader())
                    {
                        if (dr2.HasRows)
                        {
                            s = "true;";
                        }
                        dr2.Close();
                    }
                }
            }
            return s;
        }
    }
}
