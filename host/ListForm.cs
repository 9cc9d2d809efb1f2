// The example host: a list's New, Edit and Display forms (NewForm.aspx, EditForm.aspx,
// DispForm.aspx under the list), as SharePoint's list form pages make them: one field control per
// column of the item's content type, the values saved through the item. See the README.
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Zenvera.Host
{
    public class ListForm : Page
    {
        protected PlaceHolder fields;
        protected Label message;
        protected Button save;

        private SPListItem item;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            this.Form.Action = this.Request.RawUrl;
            SPContext context = SPContext.Current;
            context.FormContext.FormMode = (SPControlMode)Enum.Parse(typeof(SPControlMode), this.Request.QueryString["Mode"]);
            this.item = context.ListItem;
            SPContentType contentType = this.item.ContentType;
            if (context.FormContext.FormMode == SPControlMode.New)
            {
                string name = this.Request.QueryString["ContentType"];
                contentType = string.IsNullOrEmpty(name) ? context.List.ContentTypes[0] : context.List.ContentTypes[name];
                this.item["ContentTypeId"] = contentType.Id;
            }
            this.Title = context.List.Title + ": " + contentType.Name;
            this.save.Visible = context.FormContext.FormMode != SPControlMode.Display;
            foreach (SPField field in contentType.Fields)
            {
                if (field.Hidden || field.ReadOnlyField)
                {
                    continue;
                }
                BaseFieldControl control = field.FieldRenderingControl;
                control.ID = "field_" + field.InternalName;
                this.fields.Controls.Add(new LiteralControl("<tr><td>" + field.Title + (field.Required ? " *" : string.Empty) + "</td><td>"));
                this.fields.Controls.Add(control);
                this.fields.Controls.Add(new LiteralControl("</td></tr>"));
            }
        }

        /// <summary>Each field control's value goes into the item, which is then saved with its receivers.</summary>
        protected void Save(object sender, EventArgs e)
        {
            this.Validate();
            if (!this.IsValid)
            {
                this.message.Text = "Correct the values marked below.";
                return;
            }
            foreach (BaseFieldControl control in SPContext.Current.FormContext.FieldControlCollection)
            {
                control.UpdateFieldValueInItem();
            }
            try
            {
                this.item.Update();
            }
            catch (SPException ex)
            {
                this.message.Text = ex.Message;
                return;
            }
            this.Response.Redirect(SPContext.Current.List.RootFolder.ServerRelativeUrl + "/DispForm.aspx?ID=" + this.item.ID, false);
        }
    }
}
