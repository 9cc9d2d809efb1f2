/*
 * Lets a user attach a questionnaire to one SharePoint list item. OnInit reads the item id from
 * the query string, records the item's version data and checks that the service client answers. On
 * first load, OnPreRender fills the dropdown from the service application database. btnOK_Click
 * sends the chosen survey and the stored version data through the client, then closes the dialog
 * or returns to the list view. The fields set in OnInit are read by both later steps, so every
 * request, postbacks included, depends on OnInit having run first.
 */
using Zenvera.Service.Administration;
using Zenvera.Service.Client;
using Zenvera.Service.Helpers;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.ApplicationPages;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using System;
using System.Data.SqlClient;
using System.ServiceModel;
using System.Web.UI.WebControls;
using FaultException = System.ServiceModel.FaultException;

namespace Zenvera.Service.Survey
{
    public class SelectSurvey : ListPageBase
    {
        /// <summary>
        /// Static, so every page instance shares one trace details object. It is passed by
        /// reference with _lock to InitialiseDiagnostics in the constructor.
        /// </summary>
        public static TraceDetails traceDetails = null;
        private int itemId = -1;
        private string itemVersion = "0.0";
        private static object _lock = new object();
        private RAULogger rauLogger;
        private SPSite theSite;
        private SPWeb currentWeb;
        private SPList currentList;
        private ZenveraForSharePointServiceClient client;
        private int itemVersionId;
        /// <summary>
        /// Gap between the newest and the previous VersionId, or 0 when the item has only one
        /// version.
        /// </summary>
        private short itemVersionIdDelta;
        protected DropDownList ddSurveys;
        protected Button btnOK;
        protected Label errorText;
        private SPFieldMultiColumnValue action;

        public SelectSurvey()
        {
            // The page captures its context objects here, so it only works inside a request that
            // has a current web and list.
            currentWeb = SPContext.Current.Web;
            theSite = currentWeb.Site;
            currentList = SPContext.Current.List;
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // TryParse sets itemId to 0 on failure, but the throw stops the request, so later
            // steps always see a parsed id.
            if (!int.TryParse(Page.Request.QueryString["ItemId"], out itemId)) 
                    throw new SPException("ItemId= missing from querystring parameters");
            SPListItem item = List.GetItemById(itemId);
            itemVersion = (string) item["Version"];
            // Versions[0] is the newest version. For example, ids 1026 and 1024 give a delta of 2.
            itemVersionId = item.Versions[0].VersionId;
            itemVersionIdDelta = 0;
            if (item.Versions.Count > 1) itemVersionIdDelta = (short) (item.Versions[0].VersionId - item.Versions[1].VersionId);
            string msg;
            client = GetClient(out msg);
            // On failure GetClient returns null and a message. The null client makes OnPreRender
            // skip loading while the message is shown in red.
            if (msg.Length > 0)
            {
                errorText.Text = msg;
                errorText.Attributes.Add("style", "color:red");
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // The dropdown is filled only on first load. On postback it restores its items from
            // view state by default, and btnOK_Click reads them from there.
            if (!Page.IsPostBack && client != null)
            {
                string locationId = client.GetLocationId(new Helpers.Location(List));
                using (var con = new SqlConnection(client.GetServiceApplicationDatabaseConnectionString()))
                {
                    con.Open();
                    // AND binds before OR, so a row passes when DocumentLocationId is null, or
                    // when it matches this list's location and item and its version has the item's
                    // major version. Every row must also belong to the local farm.
                    string sql =
                        "SELECT S.Id, SurveyLocationId, DocumentLocationId, ItemId, ItemVersion = V.Version, L.ListTitle as ListTitle " +
                        "FROM rauEnabledSurveys S " +
                        "LEFT JOIN Versions V ON V.Id = VersionsId " +
                        "INNER JOIN  Locations L ON L.Id = SurveyLocationId " +
                        "WHERE (DocumentLocationId is NULL OR (DocumentLocationId = @locationId and ItemId = @itemId) and V.Version like @majorVersion + '.%') and L.FarmId = @farmId ";
                    using (var cmd = new SqlCommand(sql))
                    {
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.Connection = con;
                        cmd.Parameters.AddWithValue("@locationId", locationId);
                        cmd.Parameters.AddWithValue("@itemId", itemId);
                        // itemVersion "2.5" gives "2", which is matched as LIKE '2.%'. itemVersion
                        // must contain a dot, or Substring throws before the try block.
                        cmd.Parameters.AddWithValue("@majorVersion", itemVersion.Substring(0, itemVersion.IndexOf(".")));
                        cmd.Parameters.AddWithValue("@farmId", SPFarm.Local.Id.ToString());

                        try
                        {
                            using (var sdr = cmd.ExecuteReader())
                            {
                                if (sdr.HasRows)
                                {
                                    // The placeholder sits at index 0 with an empty value. That is
                                    // why btnOK_Click requires SelectedIndex > 0, and why a count
                                    // of 1 below means no survey is listed.
                                    ddSurveys.Items.Insert(0, new ListItem("Select questionnaire", ""));
                                    while (sdr.Read())
                                    {
                                        Guid docId = Guid.Empty;
                                        object cid = sdr[sdr.GetOrdinal("DocumentLocationId")];
                                        object iid = sdr[sdr.GetOrdinal("ItemId")];
                                        object vid = sdr[sdr.GetOrdinal("ItemVersion")];
                                        // Rows whose version text ends in ".0", such as "3.0", are
                                        // skipped, while "3.2" is kept.
                                        if (vid != null && vid.ToString().Trim().EndsWith(".0") == false)
                                        {
                                            if (cid.GetType().Name == "Guid") docId = (Guid)cid;
                                            // The value stores the survey location id and the
                                            // survey row id as "{guid};#{id}". btnOK_Click splits
                                            // it again.
                                            ddSurveys.Items.Add(
                                                new ListItem((string)sdr[sdr.GetOrdinal("ListTitle")],
                                                string.Format("{0};#{1}", ((Guid)sdr[sdr.GetOrdinal("SurveyLocationId")]).ToString(), ((int)sdr[sdr.GetOrdinal("Id")]).ToString())));

                                            // Preselects the survey already tied to this exact
                                            // item. DocumentLocationId and ItemId can be DBNull,
                                            // so their types are checked before the casts.
                                            if (docId.Equals(new Guid(locationId)) && iid.GetType().Name == "Int32" && (int)iid == itemId)
                                                ddSurveys.Items[ddSurveys.Items.Count - 1].Selected = true;
                                        }
                                    }
                                }

                                if (ddSurveys.Items.Count <= 1)
                                {
                                    errorText.Text = "There are currently no surveys registered with Telvelix that are available to be assigned to this document.";
                                    errorText.Attributes.Add("style", "color:red");
                                    ddSurveys.Enabled = false;
                                }
                                sdr.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            // A query or read failure is shown to the user and the dropdown is
                            // disabled, instead of the page failing.
                            errorText.Text = ex.Message;
                            errorText.Attributes.Add("style", "color:red");
                            ddSurveys.Enabled = false;
                        }
                    }
                }
            }
        }

        protected void btnOK_Click(object sender, EventArgs e)
        {
            // When only the placeholder is selected, nothing is assigned and the page closes as if
            // confirmed.
            if (ddSurveys.SelectedIndex > 0)
            {
                var svc = new Services();
                var targeted = svc.IsDocumentTargetedAndUserIsOwner(itemId.ToString(), List.ID.ToString());
                Helpers.Location location;
                try
                {
                    location = new Helpers.Location(List.Items.GetItemById(itemId));
                    // The shadow ids come from the targeting check. new Guid throws on text that
                    // is not a guid, and the general catch reports it.
                    location.ShadowListLocationId = new Guid(targeted.ShadowListLocationId);
                    location.ShadowListItemUniqueId = new Guid(targeted.ShadowListItemUniqueId);
                    string[] pair = ddSurveys.SelectedValue.Split(new string[] {";#"}, StringSplitOptions.RemoveEmptyEntries);
                    // pair[0] is the survey location id and pair[1] is the row id. The version
                    // values were set by OnInit during this same request.
                    client.AssignSurveyToDocument(new Guid(pair[0]), int.Parse(pair[1]), location, itemVersion, itemVersionId, itemVersionIdDelta);
                }
                catch (FaultException<ServiceFault> fe)
                {
                    string msg = String.Format("Sorry survey '{0}' {1}", ddSurveys.SelectedItem.Text, fe.Detail.ExceptionMessage);
                    errorText.Text = msg;
                    errorText.Attributes.Add("style", "color:red");
                    // A service fault disables that option and resets the dropdown to the
                    // placeholder, so the same survey cannot be sent again. Returning keeps the
                    // page open to show the message.
                    ddSurveys.SelectedItem.Enabled = false;
                    ddSurveys.SelectedIndex = 0;
                    return;
                }
                catch (Exception ex)
                {
                    errorText.Text = ex.Message;
                    errorText.Attributes.Add("style", "color:red");
                    return;
                }
            }
            // In dialog mode, commitPopup closes the hosting frame. Otherwise the user goes back
            // to AllItems.aspx.
            if (IsDialogMode == true)
            {
                Context.Response.Write("<script type='text/javascript'>window.frameElement.commitPopup();</script>");
                Context.Response.Flush();
            }
            else
                SPUtility.Redirect("AllItems.aspx", SPRedirectFlags.Default, Context);
        }

        public static ZenveraForSharePointServiceClient GetClient(out string msg)
        {
            // HelloWorld serves as a probe call. Any exception text is added to the error message
            // and null is returned. On success msg stays empty.
            ZenveraForSharePointServiceClient client = new ZenveraForSharePointServiceClient();
            string s = null;
            msg = "";
            try
            {
                if (client != null) client.HelloWorld();
            }
            catch (Exception ex)
            {
                s = ex.Message;
            }
            if (client == null || !string.IsNullOrEmpty(s))
            {
                msg = "ERROR: Telvelix service application is not available. ";
                if (client == null) msg += " (ZenveraForSharePointServiceClient == null)";
                msg += s;
                return null;
            }
            return client;
        }
    }
}
