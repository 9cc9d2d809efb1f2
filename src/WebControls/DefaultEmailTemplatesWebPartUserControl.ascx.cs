/*
 * Lets an administrator view and edit stored default email templates (a subject and a body) for a
 * chosen mail type, held in a DefaultEmailTemplates SQL table reached through the connection
 * string of the service application named in the request. OnInit builds the whole control tree,
 * resolves the service application and wires the radio list. OnPreRender settles the selection,
 * loads the matching row into the subject and body boxes, and writes the hidden field hf. That
 * hidden field carries four values between postbacks, indexed by the _hf enum: mail type, row id,
 * language and rich-text flag. A save, from either Update button or from changing the mail type,
 * reads those posted values to choose between the insert and update stored procedures.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using System.Data.SqlClient;
using System.Data;
using Microsoft.SharePoint.WebControls;
using Zenvera.Service.Administration;
using Microsoft.SharePoint.Administration;
using System.Security.Permissions;



namespace Zenvera.Service.WebControls
{
    [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
    [PermissionSet(SecurityAction.InheritanceDemand, Name = "FullTrust")]
    [ToolboxItem(false)]
    /// <summary>
    /// to ensure we display rich text properly when editing
    /// we need to use a hidden field to pass this to the 
    /// tinymce() initialisation function
    /// This pattern works fine within complex views.
    /// </summary>
    public class DefaultEmailTemplatesWebPart : WebPart
    {
        /// <summary>
        /// Stays null when the request does not identify a service application. On a first request
        /// OnPreRender then shows errLabel and skips the query.
        /// </summary>
        private ZenveraServiceApplication rauServiceAppFromAppId; // lets see if we can reuse it
        /// <summary>
        /// Applied to the radio list only on a first request. After a radio change it holds the
        /// newly chosen value.
        /// </summary>
        private string mailType = "INIT"; // gotta be something!
        /// <summary>
        /// Left null when no service application was resolved.
        /// </summary>
        private string connectionString;
        /// <summary>
        /// Set by the radio change handler, which runs after Load and before OnPreRender. It tells
        /// OnPreRender to keep the new selection rather than restore the one posted in hf.
        /// </summary>
        private Boolean mailTypeChanged = false;
        // your instance used as a wrapper to pass info to aspx data layer
        private SPFieldMultiColumnValue f_hf;

        protected System.Web.UI.WebControls.Label Label1;
        protected System.Web.UI.WebControls.HiddenField hf;
        protected System.Web.UI.WebControls.DropDownList ddLanguage;
        protected System.Web.UI.WebControls.RadioButtonList rbMailType;
        protected System.Web.UI.WebControls.Button BtnSave;
        protected System.Web.UI.WebControls.Label lblMailSubject;
        protected System.Web.UI.WebControls.TextBox tbMailSubject;
        protected System.Web.UI.WebControls.Label lblMailBody;
        protected InputFormTextBox rtMailBody;
        protected System.Web.UI.WebControls.Label errLabel;
        protected System.Web.UI.WebControls.Button BtnSave1;

        /// <summary>
        /// Slot positions inside the hidden field's multi-column value. The integer casts use these
        /// positions, and the member count (4) sizes the value built in OnPreRender, so reordering
        /// or adding members changes the stored layout.
        /// </summary>
        enum _hf
        {
            selectedMailType,
            rowId,
            selectedLanguage,
            isRichText
        }

        public DefaultEmailTemplatesWebPart() { }

        /// <summary>
        /// Saves first, because SaveCurrentEntryValues reads mail type and row id from hf, which
        /// still describes the template shown before the switch. The typed edits therefore go to
        /// the old template, not the new one.
        /// </summary>
        private void rbMailType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // unbound unfortunately so we have to do this manually for every control thay may reasonbly change
            //
            SaveCurrentEntryValues(); // save current entry stuff

            // whee - WARNING getting a drop down lists value not directly sets it but copies the bound
            // version and renders that. If we set the bound value ourselves here, all is well.

            mailType = rbMailType.SelectedValue;
            // Emptied so that, if no row exists for the new type, the boxes show blank text rather
            // than the previous type's text.
            tbMailSubject.Text = string.Empty;
            rtMailBody.Text = string.Empty;
            mailTypeChanged = true;
        }

        protected void Page_Load(object sender, EventArgs e)
        {

        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            InitializeControl();

            // Done after the control tree exists. Everything later depends on this lookup,
            // including the connection string.
            rauServiceAppFromAppId = ZenveraAdminPageBase.GetRauApplicationByQspAppId(this.Page.Request, false);
            if (rauServiceAppFromAppId != null)
                connectionString = rauServiceAppFromAppId.Database.DatabaseConnectionString;

            // Wired during Init so the handler is attached before postback events are raised.
            // AutoPostBack makes each radio click post back at once.
            rbMailType.SelectedIndexChanged += new EventHandler(this.rbMailType_SelectedIndexChanged);
            rbMailType.AutoPostBack = true;

            // rtMailBody was created by BuildControlTree above, so it exists by this point. Five
            // rows sets its initial height.
            SetRichTextControlOptions(rtMailBody, 5);
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // In the designer there is no request to query for, so rendering stops before any
            // database access.
            if (SPContext.Current.IsDesignTime)
                return;

            if (!this.Page.IsPostBack)
            {
                /// hmm this means we are not on the appfrom admin page...
                if (rauServiceAppFromAppId == null)
                {
                    errLabel.Text = "This web part can only be used on Read and Understood service application adminstration pages!";
                    errLabel.Visible = true;
                    return;
                }

                // Index 0 is the English item (1033).
                ddLanguage.SelectedIndex = 0; // force english

                rbMailType.SelectedValue = mailType; // INIT or whatever value is set in the member field at declaration
            }
            else
            {
                // Rebuilds the values posted back from the browser. These are the values written
                // at the end of the previous render.
                f_hf = new SPFieldMultiColumnValue(hf.Value);

                // After a radio change, restoring the posted mail type would undo the user's new
                // choice.
                if (mailTypeChanged == false)
                {
                    rbMailType.SelectedValue = f_hf[(int)_hf.selectedMailType];
                    ddLanguage.SelectedValue = f_hf[(int)_hf.selectedLanguage];
                }
            }


            // The query runs on every render, first request or postback, so a save is followed by
            // a reload of the stored row.
            using (SqlConnection conn = new SqlConnection(connectionString))
            {

                conn.Open();

                // The mail type is passed as a parameter, while the language code is fixed as 1033
                // in the SQL text.
                string sql = "SELECT * FROM DefaultEmailTemplates WHERE LanguageCode = '1033' AND MailType = @MailType";
                using (SqlCommand cmd = new SqlCommand(sql))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("@MailType", rbMailType.SelectedValue);
                    cmd.Connection = conn;

                    // A fresh value replaces the posted one. Row id and rich-text flag stay empty
                    // unless a row is read, and an empty row id makes the next save insert rather
                    // than update.
                    f_hf = new SPFieldMultiColumnValue(Enum.GetNames(typeof(_hf)).Length);

                    f_hf[(int)_hf.selectedMailType] = rbMailType.SelectedValue;
                    f_hf[(int)_hf.selectedLanguage] = ddLanguage.SelectedValue;

                    // Any exception while reading, including a column of an unexpected type
                    // failing its cast, is caught and dropped. The page then still renders, with
                    // hf lacking a row id.
                    try
                    {
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    tbMailSubject.Text = (string)reader["Subject"];
                                    rtMailBody.Text = (string)reader["Body"];

                                    f_hf[(int)_hf.rowId] = ((int)reader["Id"]).ToString();
                                    f_hf[(int)_hf.isRichText] = ((bool)reader["IsRichText"]).ToString();

                                    // Only the first matching row is used. For example, two rows
                                    // for NOTI would show the first one returned.
                                    break; // can be only one ...
                                }
                            }
                            // Call Close when done reading.
                            reader.Close();
                        }
                    }
                    catch (System.Exception)
                    {

                    }
                }
            }

            // Serialised back into the hidden field so that the next postback's save and selection
            // restore see exactly what was shown.
            hf.Value = f_hf.ToString(); // string representation

        }

        private void SetTextBoxHeight()
        {
            string displayHeight = "<script type=\"text/javascript\">";
            displayHeight += " _spBodyOnLoadFunctionNames.push(\"setTextBoxHeight('" + rtMailBody.ClientID + "')\");";
            displayHeight += "</script>";

            if (!this.Page.ClientScript.IsClientScriptBlockRegistered("rauDisplayTextboxHeight"))
            {
                this.Page.ClientScript.RegisterStartupScript(typeof(string), "rauDisplayTextboxHeight", displayHeight);
            }
        }

        /// <summary>
        /// Applied in OnInit after creation, turning the body box into a multi-line rich text
        /// editor at full width.
        /// </summary>
        private void SetRichTextControlOptions(InputFormTextBox rt, int rows)
        {
            rt.AllowHyperlink = true;
            rt.RichText = true;
            rt.Wrap = true;
            rt.TextMode = TextBoxMode.MultiLine;
            rt.Rows = rows;
            rt.Width = Unit.Percentage(100);
        }

        /// <summary>
        /// Fairly generic save routine - if the row is blank then append a new one else edit
        /// </summary>
        private void SaveCurrentEntryValues()
        {
            // SharePoint Field Multi Value Holder - read back from the hidden field
            f_hf = new SPFieldMultiColumnValue(hf.Value);

            // The row id is empty when OnPreRender found no stored row for the displayed type. For
            // example, an empty REMI template is inserted the first time it is saved, and after
            // the reload that follows, the next save updates it.
            if (string.IsNullOrEmpty(f_hf[(int)_hf.rowId]))
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    /*

                        CREATE PROCEDURE procDefaultEmailTemplatesINSERT
                            @LanguageCode VARCHAR(5),
                            @MailType CHAR(4),
                            @Subject NVARCHAR(255),
                            @Body NVARCHAR(MAX),
                            @IsRichText BIT

                         */

                    using (SqlCommand cmd = new SqlCommand("[dbo].[procDefaultEmailTemplatesINSERT]"))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        // Language and mail type come from hf, the values shown on the last
                        // render, not from the current radio selection.
                        cmd.Parameters.AddWithValue("@LanguageCode", f_hf[(int)_hf.selectedLanguage]);
                        cmd.Parameters.AddWithValue("@MailType", f_hf[(int)_hf.selectedMailType]);
                        cmd.Parameters.AddWithValue("@Subject", tbMailSubject.Text);
                        cmd.Parameters.AddWithValue("@Body", rtMailBody.Text);
                        // The rich-text flag is sent as true whatever the isRichText slot holds.
                        cmd.Parameters.AddWithValue("@IsRichText", true);
                        cmd.Connection = conn;

                        cmd.ExecuteNonQuery();
                    }
                }
            }
            else
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    /*
                     CREATE PROCEDURE procDefaultEmailTemplatesUPDATE
                        @Id INT,
                        @Subject NVARCHAR(255),
                        @Body NVARCHAR(MAX),
                        @IsRichText BIT
                     */

                    using (SqlCommand cmd = new SqlCommand("[dbo].[procDefaultEmailTemplatesUPDATE]"))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        // The id is sent as the string read from hf. The update changes only
                        // subject, body and the flag, keyed by that id.
                        cmd.Parameters.AddWithValue("@Id", f_hf[(int)_hf.rowId]);
                        cmd.Parameters.AddWithValue("@Subject", tbMailSubject.Text);
                        cmd.Parameters.AddWithValue("@Body", rtMailBody.Text);
                        cmd.Parameters.AddWithValue("@IsRichText", true);
                        cmd.Connection = conn;

                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        protected void BtnSave_Click(object sender, EventArgs e)
        {
            // If the page has an error here, we want to load the user controls and display errors
            EnsureChildControls();

            // Saving is skipped when page validation fails.
            if (this.Page.IsValid)
            {
                // OnPreRender runs afterwards and re-reads the row, so a newly inserted row's id
                // reaches hf before the next postback.
                SaveCurrentEntryValues();
            }
        }

        public static implicit operator TemplateControl(DefaultEmailTemplatesWebPart target)
        {
            // Lets the part be passed where a TemplateControl is expected. A null part converts to
            // null.
            return target == null ? null : target.TemplateControl;
        }

        private T CreateControl<T>(string id) where T : Control, new()
        {
            // The skin is applied before the ID is set and before the control joins the tree.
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
        /// Both save buttons share one click handler. UseSubmitBehavior false renders them as plain
        /// buttons that post back through script.
        /// </summary>
        private System.Web.UI.WebControls.Button CreateSaveButton(string id)
        {
            System.Web.UI.WebControls.Button button = new System.Web.UI.WebControls.Button();
            button.ApplyStyleSheetSkin(this.Page);
            button.UseSubmitBehavior = false;
            button.CssClass = "ms-ButtonHeightWidth";
            button.Text = "Update";
            button.ID = id;
            button.Click += new EventHandler(BtnSave_Click);
            return button;
        }

        /// <summary>
        /// Literal fragments and controls are appended in strict order to form the table markup, so
        /// moving an Add changes the rendered layout. Building everything in Init lets the controls
        /// take part in view state and posted-data loading.
        /// </summary>
        private void BuildControlTree()
        {
            AddLiteral("\r\n\r\n<!-- Ideally we want to load these up in the same way we load readingcategorycontrolfield -->\r\n<style type=\"text/css\">\r\n    .bodyArea {display:none;}\r\n</style>\r\n<script type=\"text/javascript\" src=\"/_layouts/rau/jquery-1.9.1.min.js\"></script>\r\n<script type=\"text/javascript\" src=\"/_layouts/rau/rau.js\"></script>\r\n<script type=\"text/javascript\" src=\"/_layouts/rau/tinymce.min.js\"></script>\r\n<script type=\"text/javascript\" src=\"/_layouts/rau/rauScripts.js\"></script>\r\n<script type=\"text/javascript\">\r\n$rau(document).ready(function () {\r\n    $rau('.bodyArea').slideToggle('slow');\r\n});\r\n</script>\r\n\r\n<!--<link rel=\"stylesheet\" type=\"text/css\" href=\"/_layouts/STYLES/RAU/rauStyles.css\"/>-->\r\n<link rel=\"stylesheet\" href=\"/_layouts/raumvc/sharedCSS/styles.css\" />\r\n\r\n<h1 class=\"leg-h1\">Email Templates</h1>\r\n<p>Set default templates subject and body text for emails.</p>\r\n\r\n<table class=\"ms-propertysheet settingsForm\" style=\"border:none; width:100%; border-spacing:0; border-collapse:collapse;\">\r\n<tr class=\"rau-row\">\r\n    <td>\r\n        <h4 class=\"leg-h4\">\r\n            ");

            Label1 = CreateControl<System.Web.UI.WebControls.Label>("Label1");
            Label1.Text = "Language:";
            this.Controls.Add(Label1);

            AddLiteral("\r\n        </h4>\r\n    </td>\r\n    <td>\r\n        ");

            // The hidden field carries the _hf slot values across postbacks.
            hf = new System.Web.UI.WebControls.HiddenField();
            hf.ID = "hf";
            this.Controls.Add(hf);

            AddLiteral("\r\n        ");

            ddLanguage = CreateControl<System.Web.UI.WebControls.DropDownList>("ddLanguage");
            // Disabled, so the browser never posts its selection. On postback its value is
            // restored from hf in OnPreRender.
            ddLanguage.Enabled = false;
            ddLanguage.Items.Add(new ListItem { Text = "English", Value = "1033", Selected = true });
            ddLanguage.Items.Add(new ListItem { Text = "Français", Value = "1036" });
            this.Controls.Add(ddLanguage);

            AddLiteral("\r\n    </td>\r\n</tr>\r\n<tr class=\"rau-row\">\r\n    <td style=\"vertical-align:top\">\r\n        <h4 class=\"leg-h4\">\r\n            <span>Choose a template:</span>\r\n        </h4>\r\n    </td>\r\n    <td>\r\n        ");

            rbMailType = CreateControl<System.Web.UI.WebControls.RadioButtonList>("rbMailType");
            rbMailType.RepeatDirection = RepeatDirection.Vertical;
            // Item values are the four-character mail type codes passed as @MailType to the query
            // and to the insert procedure.
            rbMailType.Items.Add(new ListItem { Text = "Notification", Value = "NOTI" });
            rbMailType.Items.Add(new ListItem { Text = "Acknowledgment Initial", Value = "INIT" });
            rbMailType.Items.Add(new ListItem { Text = "Acknowledgment Reminder", Value = "REMI" });
            rbMailType.Items.Add(new ListItem { Text = "Acknowledgment Overdue", Value = "OVER" });
            rbMailType.Items.Add(new ListItem { Text = "Questionnaire Initial", Value = "SURI" });
            rbMailType.Items.Add(new ListItem { Text = "Questionnaire Reminder", Value = "SURR" });
            rbMailType.Items.Add(new ListItem { Text = "Questionnaire Overdue", Value = "SURO" });
            rbMailType.Items.Add(new ListItem { Text = "Owner Notification errors", Value = "NERR" });
            rbMailType.Items.Add(new ListItem { Text = "Questionnaire Owner Summary ", Value = "OWNS" });
            rbMailType.Items.Add(new ListItem { Text = "Acknowledgment Owner Summary ", Value = "OWNA" });
            this.Controls.Add(rbMailType);

            AddLiteral("\r\n        <!-- <asp:ListItem Text=\"Final\" Value=\"FINE\"></asp:ListItem> -->\r\n    </td>\r\n</tr>\r\n<tr class=\"rau-row\">\r\n    <td></td>\r\n    <td>\r\n         ");

            BtnSave = CreateSaveButton("BtnSave");
            this.Controls.Add(BtnSave);

            AddLiteral(" \r\n    </td>\r\n</tr>\r\n<tr class=\"rau-row\">\r\n    <td>\r\n        <h4 class=\"leg-h4\">\r\n            ");

            lblMailSubject = CreateControl<System.Web.UI.WebControls.Label>("lblMailSubject");
            lblMailSubject.Text = "Subject:";
            this.Controls.Add(lblMailSubject);

            AddLiteral("\r\n        </h4>\r\n    </td>\r\n    <td>\r\n        ");

            tbMailSubject = CreateControl<System.Web.UI.WebControls.TextBox>("tbMailSubject");
            tbMailSubject.Width = Unit.Percentage(89);
            tbMailSubject.TextMode = TextBoxMode.SingleLine;
            this.Controls.Add(tbMailSubject);

            AddLiteral("\r\n    </td>\r\n</tr>\r\n<tr class=\"rau-row\">\r\n    <td style=\"vertical-align:top\">\r\n        <h4 class=\"leg-h4\">\r\n            ");

            lblMailBody = CreateControl<System.Web.UI.WebControls.Label>("lblMailBody");
            lblMailBody.Text = "Body:";
            this.Controls.Add(lblMailBody);

            AddLiteral("\r\n        </h4>\r\n    </td>\r\n    <td class=\"richText\">\r\n        <div class=\"bodyArea\">\r\n            ");

            // Only width is set here. The rich text options are applied in OnInit right after this
            // tree is built.
            rtMailBody = CreateControl<InputFormTextBox>("rtMailBody");
            rtMailBody.Width = Unit.Percentage(100);
            this.Controls.Add(rtMailBody);

            AddLiteral("\r\n        </div>\r\n    </td>\r\n</tr>\r\n<tr>\r\n    <td id=\"Td1\">\r\n        ");

            errLabel = CreateControl<System.Web.UI.WebControls.Label>("errLabel");
            errLabel.BackColor = System.Drawing.Color.Red;
            errLabel.ForeColor = System.Drawing.Color.White;
            errLabel.Text = "Label";
            // Hidden until OnPreRender finds no service application on a first request.
            errLabel.Visible = false;
            this.Controls.Add(errLabel);

            AddLiteral("\r\n    </td>\r\n        <td id=\"Td2\">\r\n        ");

            // A second Update button at the foot of the table, with the same behaviour as BtnSave.
            BtnSave1 = CreateSaveButton("BtnSave1");
            this.Controls.Add(BtnSave1);

            AddLiteral(" \r\n        </td>\r\n</tr>\r\n</table>\r\n");
        }

        private void InitializeControl()
        {
            // The tree is built before Page_Load is attached, and OnInit relies on the controls
            // existing as soon as this returns.
            BuildControlTree();
            this.Load += new EventHandler(Page_Load);
        }

        protected virtual object Eval(string expression)
        {
            // Evaluates against the page's current data item, so it yields a value only during
            // data binding.
            return DataBinder.Eval(this.Page.GetDataItem(), expression);
        }

        protected virtual string Eval(string expression, string format)
        {
            return DataBinder.Eval(this.Page.GetDataItem(), expression, format);
        }
    }
}
