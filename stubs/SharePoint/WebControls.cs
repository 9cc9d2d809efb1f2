// Stand-in for SharePoint (assembly Microsoft.SharePoint): Microsoft.SharePoint.WebControls, the
// page bases, field controls, rendering templates and form sections that pages and fields use,
// built on System.Web. Not SharePoint's own code; see the README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>
    /// Imitates SharePoint's web controls on System.Web: page bases, field controls and form
    /// sections take their site, list and item from SPContext.Current, and rendering templates are
    /// looked up by name in the hive's CONTROLTEMPLATES folder.
    /// </summary>
    public enum SPEncodeMethod
    {
        None = 0,
        HtmlEncode = 1,
        HtmlEncodeAllowSimpleTextFormatting = 2,
        EcmaScriptStringLiteralEncode = 3,
        UrlEncode = 4
    }

    public class SPControl : Control
    {
        public static SPSite GetContextSite(HttpContext context)
        {
            SPContext current = SPContext.Current;
            return current == null ? null : current.Site;
        }

        public static SPWeb GetContextWeb(HttpContext context)
        {
            SPContext current = SPContext.Current;
            return current == null ? null : current.Web;
        }
    }

    /// <summary>An application page: reached under /_layouts/, in the web of the request's URL.</summary>
    public class UnsecuredLayoutsPageBase : Page
    {
        public SPWeb Web
        {
            get { return SPContext.Current.Web; }
        }

        public SPSite Site
        {
            get { return SPContext.Current.Site; }
        }

        /// <summary>True when the page is opened in a dialog (IsDlg=1).</summary>
        public bool IsDialogMode
        {
            get { return this.Request.QueryString["IsDlg"] == "1"; }
        }
    }

    /// <summary>
    /// Adds no permission check, unlike SharePoint's LayoutsPageBase, which checks the rights a
    /// page requires before it runs.
    /// </summary>
    public class LayoutsPageBase : UnsecuredLayoutsPageBase
    {
    }

    /// <summary>The master page of dialogs, with the OK button pages wire their handlers to.</summary>
    public class DialogMaster : MasterPage
    {
        public Button OkButton;
    }

    /// <summary>Shows a wait page while a long operation runs, then ends with a redirect or script.</summary>
    public sealed class SPLongOperation : IDisposable
    {
        private readonly Page page;

        public SPLongOperation(Page page)
        {
            this.page = page;
        }

        public string LeadingHTML { get; set; }

        public string TrailingHTML { get; set; }

        /// <summary>
        /// Does nothing in this stub, where SharePoint's Begin writes and flushes the wait page,
        /// including LeadingHTML; here only TrailingHTML is written, when End or EndScript runs.
        /// </summary>
        public void Begin()
        {
        }

        /// <summary>Ends the operation by sending the browser on to the page; the page renders nothing more.</summary>
        public void End(string strRedirectPage)
        {
            this.EndScript("window.location.replace('" + HttpUtility.JavaScriptStringEncode(strRedirectPage) + "');");
        }

        /// <summary>Ends the operation with a page that runs the script; the page renders nothing more.</summary>
        public void EndScript(string strScript)
        {
            HttpResponse response = HttpContext.Current.Response;
            response.Clear();
            response.ContentType = "text/html";
            response.Write("<html><body>" + (this.TrailingHTML ?? string.Empty) + "<script type=\"text/javascript\">" + strScript + "</script></body></html>");
            response.Flush();
            this.Finish();
        }

        /// <summary>Ends the response as SharePoint does: Response.End, which aborts the thread.</summary>
        private void Finish()
        {
            HttpContext.Current.Response.End();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The application pool part of a create-application form: use an existing pool or make a new
    /// one running as an account.
    /// </summary>
    public class IisWebServiceApplicationPoolSection : UserControl
    {
        protected RadioButton radioExisting;
        protected DropDownList dropDownPools;
        protected TextBox textBoxPoolName;
        protected TextBox textBoxAccount;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!this.Page.IsPostBack && this.dropDownPools != null)
            {
                foreach (SPIisWebServiceApplicationPool pool in SPFarm.Local.All<SPIisWebServiceApplicationPool>())
                {
                    this.dropDownPools.Items.Add(new ListItem(pool.Name, pool.Id.ToString()));
                }
            }
        }

        public SPIisWebServiceApplicationPool GetOrCreateApplicationPool()
        {
            if (this.radioExisting != null && this.radioExisting.Checked && !string.IsNullOrEmpty(this.dropDownPools.SelectedValue))
            {
                return (SPIisWebServiceApplicationPool)SPFarm.Local.GetObject(new Guid(this.dropDownPools.SelectedValue));
            }
            string name = this.textBoxPoolName == null || this.textBoxPoolName.Text.Trim().Length == 0 ? "SharePoint Web Services Default" : this.textBoxPoolName.Text.Trim();
            SPIisWebServiceApplicationPool existing = SPFarm.Local.All<SPIisWebServiceApplicationPool>().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                return existing;
            }
            SPDirectoryEntry account = this.textBoxAccount == null || this.textBoxAccount.Text.Trim().Length == 0 ? null : SPDirectoryEntry.Resolve(this.textBoxAccount.Text.Trim());
            SPIisWebServiceApplicationPool created = new SPIisWebServiceApplicationPool(name, SPFarm.Local, account == null ? null : new SecurityIdentifier(account.Sid));
            created.Update();
            return created;
        }
    }

    public class InputFormTextBox : TextBox
    {
        /// <summary>
        /// These settings are only stored; the box always renders as a plain TextBox, unlike
        /// SharePoint's, which can show a rich text editor.
        /// </summary>
        public bool RichText { get; set; }

        public bool AllowHyperlink { get; set; }

        public string RichTextMode { get; set; }
    }

    /// <summary>A section of an input form (SharePoint's InputFormSection.ascx user control): a title and description beside its controls.</summary>
    [ParseChildren(true)]
    [PersistChildren(false)]
    public class InputFormSection : UserControl
    {
        public string Title { get; set; }

        public string Description { get; set; }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        [TemplateInstance(TemplateInstance.Single)]
        public ITemplate Template_Description { get; set; }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        [TemplateInstance(TemplateInstance.Single)]
        public ITemplate Template_InputFormControls { get; set; }

        protected override void CreateChildControls()
        {
            this.Controls.Add(new LiteralControl("<div class=\"ms-inputformsection\"><h3 class=\"ms-standardheader\">"));
            this.Controls.Add(new TitleLiteral(this));
            this.Controls.Add(new LiteralControl("</h3><div class=\"ms-descriptiontext\">" + HttpUtility.HtmlEncode(this.Description ?? string.Empty)));
            if (this.Template_Description != null)
            {
                this.Template_Description.InstantiateIn(this);
            }
            this.Controls.Add(new LiteralControl("</div><div class=\"ms-authoringcontrols\">"));
            if (this.Template_InputFormControls != null)
            {
                this.Template_InputFormControls.InstantiateIn(this);
            }
            this.Controls.Add(new LiteralControl("</div></div>"));
        }

        protected override void OnInit(EventArgs e)
        {
            this.EnsureChildControls();
            base.OnInit(e);
        }

        /// <summary>Writes the section's title as it is at render time.</summary>
        private sealed class TitleLiteral : Control
        {
            private readonly InputFormSection section;

            internal TitleLiteral(InputFormSection section)
            {
                this.section = section;
            }

            protected override void Render(HtmlTextWriter writer)
            {
                writer.Write(HttpUtility.HtmlEncode(this.section.Title ?? string.Empty));
            }
        }
    }

    /// <summary>One labelled control of an input form section.</summary>
    [ParseChildren(true)]
    [PersistChildren(false)]
    public class InputFormControl : Control, INamingContainer
    {
        public string LabelText { get; set; }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        [TemplateInstance(TemplateInstance.Single)]
        public ITemplate Template_Control { get; set; }

        protected override void CreateChildControls()
        {
            this.Controls.Add(new LiteralControl("<div class=\"ms-inputformcontrol\"><label>" + HttpUtility.HtmlEncode(this.LabelText ?? string.Empty) + "</label>"));
            if (this.Template_Control != null)
            {
                this.Template_Control.InstantiateIn(this);
            }
            this.Controls.Add(new LiteralControl("</div>"));
        }

        protected override void OnInit(EventArgs e)
        {
            this.EnsureChildControls();
            base.OnInit(e);
        }
    }

    /// <summary>The naming container a rendering template is instantiated in.</summary>
    public class TemplateContainer : Control, INamingContainer
    {
        public SPControlMode ControlMode { get; set; }
    }

    /// <summary>A named template in a CONTROLTEMPLATES .ascx file.</summary>
    [ParseChildren(true)]
    public class RenderingTemplate : Control
    {
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [TemplateContainer(typeof(TemplateContainer))]
        public ITemplate Template { get; set; }
    }

    /// <summary>Finds rendering templates in the .ascx files served under /_controltemplates/.</summary>
    public static class SPControlTemplateManager
    {
        private static readonly Dictionary<string, string> fileOfTemplate = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static ITemplate GetTemplateByName(string templateName)
        {
            Page page = HttpContext.Current == null ? null : HttpContext.Current.Handler as Page;
            if (page == null || string.IsNullOrEmpty(templateName))
            {
                return null;
            }
            lock (fileOfTemplate)
            {
                if (fileOfTemplate.Count == 0)
                {
                    string folder = StandIn.HivePath("TEMPLATE/CONTROLTEMPLATES");
                    foreach (string file in Directory.Exists(folder) ? Directory.GetFiles(folder, "*.ascx") : new string[0])
                    {
                        string text = File.ReadAllText(file);
                        int at = 0;
                        while ((at = text.IndexOf("RenderingTemplate", at, StringComparison.OrdinalIgnoreCase)) >= 0)
                        {
                            int id = text.IndexOf("ID=\"", at, StringComparison.OrdinalIgnoreCase);
                            if (id < 0)
                            {
                                break;
                            }
                            int end = text.IndexOf('"', id + 4);
                            fileOfTemplate[text.Substring(id + 4, end - id - 4)] = "/_controltemplates/" + Path.GetFileName(file);
                            at = end;
                        }
                    }
                }
            }
            string virtualPath;
            if (!fileOfTemplate.TryGetValue(templateName, out virtualPath))
            {
                return null;
            }
            Control loaded = page.LoadControl(virtualPath);
            RenderingTemplate template = Find(loaded, templateName);
            return template == null ? null : template.Template;
        }

        private static RenderingTemplate Find(Control control, string id)
        {
            RenderingTemplate template = control as RenderingTemplate;
            if (template != null && string.Equals(template.ID, id, StringComparison.OrdinalIgnoreCase))
            {
                return template;
            }
            foreach (Control child in control.Controls)
            {
                RenderingTemplate found = Find(child, id);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }

    /// <summary>A control made from a rendering template that TemplateName (or DefaultTemplateName) names.</summary>
    public class TemplateBasedControl : SPControl, INamingContainer
    {
        private TemplateContainer container;

        protected virtual string DefaultTemplateName
        {
            get { return null; }
        }

        public virtual string TemplateName { get; set; }

        public virtual ITemplate Template
        {
            get { return SPControlTemplateManager.GetTemplateByName(this.TemplateName ?? this.DefaultTemplateName); }
        }

        public TemplateContainer TemplateContainer
        {
            get
            {
                this.EnsureChildControls();
                return this.container;
            }
        }

        protected override void CreateChildControls()
        {
            this.Controls.Clear();
            this.container = new TemplateContainer();
            ITemplate template = this.Template;
            if (template != null)
            {
                template.InstantiateIn(this.container);
            }
            this.Controls.Add(this.container);
        }
    }

    /// <summary>A control bound to one field of the form's item.</summary>
    public class FormComponent : TemplateBasedControl
    {
        private SPControlMode controlMode;

        public virtual SPControlMode ControlMode
        {
            get
            {
                if (this.controlMode == SPControlMode.Invalid && SPContext.Current != null)
                {
                    return SPContext.Current.FormContext.FormMode == SPControlMode.Invalid ? SPControlMode.Display : SPContext.Current.FormContext.FormMode;
                }
                return this.controlMode;
            }
            set { this.controlMode = value; }
        }

        public virtual string FieldName { get; set; }

        public SPContext ItemContext
        {
            get { return SPContext.Current; }
        }

        public SPList List
        {
            get { return SPContext.Current == null ? null : SPContext.Current.List; }
        }

        public SPListItem ListItem
        {
            get { return SPContext.Current == null ? null : SPContext.Current.ListItem; }
        }

        public SPField Field
        {
            get { return this.List == null || this.FieldName == null ? null : this.List.Fields.GetFieldByInternalName(this.FieldName); }
        }

        /// <summary>The field's value in the form's item, or null on a new form.</summary>
        public object ItemFieldValue
        {
            get
            {
                SPListItem item = this.ListItem;
                return item == null ? null : item[this.FieldName];
            }
            set
            {
                SPListItem item = this.ListItem;
                if (item != null)
                {
                    item[this.FieldName] = value;
                }
            }
        }

        public object ListItemFieldValue
        {
            get { return this.ItemFieldValue; }
        }
    }

    /// <summary>The base of field controls: a field's editor or display on a list form.</summary>
    public class BaseFieldControl : FormComponent, IValidator
    {
        private string displayTemplateName;
        private bool isValid = true;

        public virtual string DisplayTemplateName
        {
            get { return this.displayTemplateName; }
            set { this.displayTemplateName = value; }
        }

        public override string TemplateName
        {
            get { return this.ControlMode == SPControlMode.Display && this.DisplayTemplateName != null ? this.DisplayTemplateName : base.TemplateName; }
            set { base.TemplateName = value; }
        }

        public virtual object Value
        {
            get { return this.ItemFieldValue; }
            set { this.ItemFieldValue = value; }
        }

        public bool IsValid
        {
            get { return this.isValid; }
            set { this.isValid = value; }
        }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// Does nothing here, so a required field fails only in subclasses that override it, such
        /// as TextField; SharePoint's base class itself refuses an empty value for a required
        /// field.
        /// </summary>
        public virtual void Validate()
        {
        }

        /// <summary>Writes the control's value into the form's item.</summary>
        public virtual void UpdateFieldValueInItem()
        {
            this.Validate();
            if (this.IsValid)
            {
                this.ItemFieldValue = this.Value;
            }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            if (SPContext.Current != null && !SPContext.Current.FormContext.FieldControlCollection.Contains(this))
            {
                SPContext.Current.FormContext.FieldControlCollection.Add(this);
            }
            if (this.Page != null)
            {
                this.Page.Validators.Add(this);
            }
        }

        /// <summary>An edit form's controls start from the item's stored values.</summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!this.Page.IsPostBack && this.ControlMode == SPControlMode.Edit && this.ItemFieldValue != null)
            {
                this.Value = this.ItemFieldValue;
            }
        }

        protected override void Render(HtmlTextWriter output)
        {
            base.Render(output);
            if (!this.IsValid && !string.IsNullOrEmpty(this.ErrorMessage))
            {
                output.Write("<span class=\"ms-formvalidation\">" + HttpUtility.HtmlEncode(this.ErrorMessage) + "</span>");
            }
        }
    }

    /// <summary>A column's value as text: a text box on New and Edit forms, plain text on Display forms.</summary>
    public class TextField : BaseFieldControl
    {
        private TextBox textBox;

        protected override void CreateChildControls()
        {
            this.Controls.Clear();
            object value = this.ItemFieldValue;
            if (this.ControlMode == SPControlMode.Display)
            {
                this.Controls.Add(new LiteralControl(HttpUtility.HtmlEncode(Convert.ToString(value, CultureInfo.InvariantCulture))));
                return;
            }
            this.textBox = new TextBox { ID = "TextField" };
            if (!this.Page.IsPostBack)
            {
                this.textBox.Text = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            this.Controls.Add(this.textBox);
        }

        public override object Value
        {
            get
            {
                this.EnsureChildControls();
                return this.textBox == null || this.textBox.Text.Length == 0 ? null : this.textBox.Text;
            }
            set
            {
                this.EnsureChildControls();
                this.textBox.Text = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>A required column refuses an empty value.</summary>
        public override void Validate()
        {
            if (this.ControlMode != SPControlMode.Display && this.Field != null && this.Field.Required && this.Value == null)
            {
                this.IsValid = false;
                this.ErrorMessage = "You must specify a value for this required field.";
            }
        }
    }

    /// <summary>
    /// A slot of the page that the features active in the context's scope fill with their
    /// registered controls (Control elements with this ControlId), lowest sequence first; only
    /// the first unless AllowMultipleControls.
    /// </summary>
    public class DelegateControl : Control
    {
        public string ControlId { get; set; }

        public bool AllowMultipleControls { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            SPContext context = SPContext.Current;
            IEnumerable<SPFeatureCollection> scopes = context == null ? new SPFeatureCollection[0]
                : new[] { context.Web.Features, context.Site.Features, context.Site.WebApplication.Features, SPFarm.Local.FarmFeatures };
            IEnumerable<SPDelegateControl> registered = SPElementProvisioning.DelegateControls
                .Where(c => c.Id == this.ControlId && scopes.Any(s => s[c.FeatureId] != null)).OrderBy(c => c.Sequence).ToList();
            foreach (SPDelegateControl control in registered.Take(this.AllowMultipleControls ? int.MaxValue : 1))
            {
                this.Controls.Add(control.ControlSrc != null ? this.Page.LoadControl(control.ControlSrc)
                    : (Control)Activator.CreateInstance(Type.GetType(control.ControlClass + ", " + control.ControlAssembly, true)));
            }
        }
    }

    /// <summary>
    /// Adds nothing to GridView, unlike SharePoint's SPGridView, which adds its own styling,
    /// sorting and filtering menus.
    /// </summary>
    public class SPGridView : GridView
    {
    }

    public class SPBoundField : BoundField
    {
    }

    /// <summary>The toolbar of a list view.</summary>
    public class ViewToolBar : Control
    {
        public SPContext RenderContext { get; set; }

        public string TemplateName { get; set; }

        /// <summary>
        /// Renders only a New link and ignores TemplateName, unlike SharePoint's toolbar, which
        /// renders menus from its template.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            SPList list = this.RenderContext == null ? null : this.RenderContext.List;
            if (list != null)
            {
                writer.Write("<div class=\"ms-menutoolbar\"><a href=\"" + HttpUtility.HtmlAttributeEncode(list.DefaultNewFormUrl) + "\">New</a></div>");
            }
        }
    }

    /// <summary>A directory entry a people picker resolved.</summary>
    public class PickerEntity
    {
        public PickerEntity()
        {
            this.EntityData = new Hashtable();
        }

        public string Key { get; set; }

        public string DisplayText { get; set; }

        public string Description { get; set; }

        public string EntityType { get; set; }

        public bool IsResolved { get; set; }

        public Hashtable EntityData { get; private set; }
    }

    /// <summary>
    /// Renders nothing and offers only the static lookup below, unlike SharePoint's PeopleEditor,
    /// which is a full people picker control.
    /// </summary>
    public class PeopleEditor : Control
    {
        /// <summary>"DOMAIN\account" of the directory principal with this binary SID, or null.</summary>
        public static string GetAccountFromSid(byte[] accountSid)
        {
            SPDirectoryEntry entry = SPDirectoryEntry.Resolve(new SecurityIdentifier(accountSid, 0).Value);
            return entry == null ? null : entry.LoginName;
        }
    }
}
