using System;
using System.ComponentModel;
using System.Security.Permissions;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Zenvera.Service.Administration;

namespace Zenvera.Service.WebControls
{
    /// <summary>
    /// The diagnostics settings of one service application (Central Administration page
    /// lfsdiagnostics.aspx?AppId=). It writes the application properties SVC_emailLogTo (the
    /// ';'-separated recipients of the trace mails) and SVC_emailForCriticalErrorOnly ("True" or
    /// "False") that Diagnostics.SendTraceToDeveloper reads through the WCF service.
    /// </summary>
    [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
    [PermissionSet(SecurityAction.InheritanceDemand, Name = "FullTrust")]
    [ToolboxItem(false)]
    public class lfsAdminSettingsWebPart : WebPart
    {
        /// <summary>
        /// The application named by ?AppId=, or null when the page has none or it is unknown.
        /// </summary>
        private ZenveraServiceApplication rauServiceAppFromAppId;

        protected System.Web.UI.WebControls.TextBox tbEmailLogTo;
        protected System.Web.UI.WebControls.CheckBox cbEmailForCriticalErrorOnly;
        protected System.Web.UI.WebControls.Button BtnSave;
        protected System.Web.UI.WebControls.Label msgLabel;
        protected System.Web.UI.WebControls.Label errLabel;

        /// <summary>
        /// Parameterless, as the web part manager and the ZenveraWebParts feature create it.
        /// </summary>
        public lfsAdminSettingsWebPart()
        {
        }

        /// <summary>
        /// Controls must exist before view state and posted data are loaded, or they lose the
        /// values typed by the user. The application is resolved from ?AppId= here.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            this.BuildControlTree();
            this.rauServiceAppFromAppId = ZenveraAdminPageBase.GetRauApplicationByQspAppId(this.Page.Request, false);
        }

        /// <summary>
        /// On the first load the controls show the stored values. On a postback they keep what
        /// was posted.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (this.rauServiceAppFromAppId != null && !this.Page.IsPostBack)
            {
                this.tbEmailLogTo.Text = this.GetProperty(serviceConsts.RAUProperties.SVC_emailLogTo) ?? string.Empty;
                bool criticalOnly;
                this.cbEmailForCriticalErrorOnly.Checked = bool.TryParse(this.GetProperty(serviceConsts.RAUProperties.SVC_emailForCriticalErrorOnly), out criticalOnly) && criticalOnly;
            }
        }

        /// <summary>
        /// Without an application the form is disabled and only the error is shown.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (this.rauServiceAppFromAppId == null)
            {
                this.ShowError("This web part can only be used on Read and Understood service application adminstration pages!");
                this.tbEmailLogTo.Enabled = false;
                this.cbEmailForCriticalErrorOnly.Enabled = false;
                this.BtnSave.Enabled = false;
            }
        }

        /// <summary>
        /// Writes both properties, then updates the application. An empty recipient list removes
        /// SVC_emailLogTo, so no trace mail is sent. The flag is always written, so
        /// SendTraceToDeveloper never parses a missing value.
        /// </summary>
        protected void BtnSave_Click(object sender, EventArgs e)
        {
            if (this.rauServiceAppFromAppId == null)
            {
                return;
            }

            string recipients = this.tbEmailLogTo.Text.Trim();
            try
            {
                string logToKey = serviceConsts.RAUProperties.SVC_emailLogTo.ToString();
                if (recipients.Length == 0)
                {
                    this.rauServiceAppFromAppId.Properties.Remove(logToKey);
                }
                else
                {
                    this.rauServiceAppFromAppId.Properties[logToKey] = recipients;
                }
                this.rauServiceAppFromAppId.Properties[serviceConsts.RAUProperties.SVC_emailForCriticalErrorOnly.ToString()] = this.cbEmailForCriticalErrorOnly.Checked.ToString();
                this.rauServiceAppFromAppId.Update();
            }
            catch (Exception ex)
            {
                this.ShowError("The settings could not be saved: " + ex.Message);
                return;
            }

            this.msgLabel.Text = "The settings have been saved.";
            this.msgLabel.Visible = true;
        }

        private string GetProperty(serviceConsts.RAUProperties property)
        {
            string key = property.ToString();
            return this.rauServiceAppFromAppId.Properties.ContainsKey(key) ? this.rauServiceAppFromAppId.Properties[key] as string : null;
        }

        private void ShowError(string message)
        {
            this.errLabel.Text = message;
            this.errLabel.Visible = true;
        }

        /// <summary>
        /// The page skin is applied before the ID is set and before the control is added to the
        /// tree.
        /// </summary>
        private T CreateControl<T>(string id) where T : Control, new()
        {
            T control = new T();
            control.ApplyStyleSheetSkin(this.Page);
            control.ID = id;
            return control;
        }

        private void AddLiteral(string text)
        {
            this.Controls.Add(new LiteralControl(text));
        }

        /// <summary>
        /// The literals open and close the table markup around each control, so literals and
        /// controls must be moved together.
        /// </summary>
        private void BuildControlTree()
        {
            this.AddLiteral("\r\n<link rel=\"stylesheet\" href=\"/_layouts/raumvc/sharedCSS/styles.css\" />\r\n\r\n<h1 class=\"leg-h1\">Diagnostics</h1>\r\n<p>Trace logs of the service application's jobs and pages can be mailed when each traced operation completes.</p>\r\n\r\n<table class=\"ms-propertysheet settingsForm\" style=\"border:none; width:100%; border-spacing:0; border-collapse:collapse;\">\r\n<tr class=\"rau-row\">\r\n    <td style=\"vertical-align:top\">\r\n        <h4 class=\"leg-h4\">Mail trace logs to:</h4>\r\n    </td>\r\n    <td>\r\n        ");

            this.tbEmailLogTo = this.CreateControl<System.Web.UI.WebControls.TextBox>("tbEmailLogTo");
            this.tbEmailLogTo.TextMode = TextBoxMode.SingleLine;
            this.tbEmailLogTo.Width = Unit.Percentage(89);
            this.Controls.Add(this.tbEmailLogTo);

            this.AddLiteral("\r\n        <div>E-mail addresses separated by ';'. Leave empty to send no trace mails.</div>\r\n    </td>\r\n</tr>\r\n<tr class=\"rau-row\">\r\n    <td></td>\r\n    <td>\r\n        ");

            this.cbEmailForCriticalErrorOnly = this.CreateControl<System.Web.UI.WebControls.CheckBox>("cbEmailForCriticalErrorOnly");
            this.cbEmailForCriticalErrorOnly.Text = "Send only when a critical error was logged";
            this.Controls.Add(this.cbEmailForCriticalErrorOnly);

            this.AddLiteral("\r\n    </td>\r\n</tr>\r\n<tr>\r\n    <td>\r\n        ");

            this.errLabel = this.CreateControl<System.Web.UI.WebControls.Label>("errLabel");
            this.errLabel.BackColor = System.Drawing.Color.Red;
            this.errLabel.ForeColor = System.Drawing.Color.White;
            this.errLabel.Visible = false;
            // Not kept in view state, so a message shows only on the request that set it.
            this.errLabel.EnableViewState = false;
            this.Controls.Add(this.errLabel);

            this.msgLabel = this.CreateControl<System.Web.UI.WebControls.Label>("msgLabel");
            this.msgLabel.Visible = false;
            this.msgLabel.EnableViewState = false;
            this.Controls.Add(this.msgLabel);

            this.AddLiteral("\r\n    </td>\r\n    <td>\r\n        ");

            this.BtnSave = this.CreateControl<System.Web.UI.WebControls.Button>("BtnSave");
            this.BtnSave.CssClass = "ms-ButtonHeightWidth";
            this.BtnSave.Text = "Update";
            this.BtnSave.Click += new EventHandler(this.BtnSave_Click);
            this.Controls.Add(this.BtnSave);

            this.AddLiteral("\r\n    </td>\r\n</tr>\r\n</table>\r\n");
        }
    }
}
