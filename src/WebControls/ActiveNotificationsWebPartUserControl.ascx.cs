/*
 * Renders a fixed block of markup for an active notifications report: two stylesheet links, a
 * heading, and an empty container element carrying an active-notifications attribute, which script
 * elsewhere fills in. OnInit builds this markup into the part's own control collection and hooks
 * an empty Page_Load handler; nothing is data-bound or read back.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using System.Security.Permissions;

namespace Zenvera.Service.WebControls
{
    [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
    [PermissionSet(SecurityAction.InheritanceDemand, Name = "FullTrust")]
    [ToolboxItem(false)]
    public class lfsActiveNotificationsWebPart : WebPart
    {

        /// <summary>
        /// Important - this is really a layout page with a user control embedded - we need
        /// to do the init myself. Its a pattern that works nicely for all rau admin pages.
        /// </summary>
        public lfsActiveNotificationsWebPart() { }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // The markup is added here, during Init, so it is already in the control collection
            // before Load and render.
            InitializeControl();
        }

        protected void Page_Load(object sender, EventArgs e)
        {

        }

        public static implicit operator TemplateControl(lfsActiveNotificationsWebPart target)
        {
            // Lets the part be passed where a TemplateControl is expected. A null part converts to
            // null instead of throwing.
            return target == null ? null : target.TemplateControl;
        }

        private void BuildControlTree()
        {
            // One literal holds the whole static fragment. The inner div is left empty for client
            // script to populate.
            this.Controls.Add(new LiteralControl("\r\n<!-- see AddtionalPageHeadDelegate for page injected <script> elements that are ?ver=ed -->\r\n\r\n<link rel=\"stylesheet\" href=\"/_layouts/raumvc/sharedCSS/styles.css\" />\r\n<link rel=\"stylesheet\" href=\"/_layouts/raumvc/activenotifications/css/ActiveNotificationsStyles.css\" />\r\n\r\n\r\n<h1 class=\"leg-h1\">Active Notifications Report</h1> \r\n<div id=\"activeNotificationsApp\">\r\n    <div active-notifications></div>\r\n</div>\r\n"));
        }

        private void InitializeControl()
        {
            BuildControlTree();
            this.Load += new EventHandler(Page_Load);
        }

        protected virtual object Eval(string expression)
        {
            // Evaluates the expression against the page's current data item, so it only yields a
            // value during data binding.
            return DataBinder.Eval(this.Page.GetDataItem(), expression);
        }

        protected virtual string Eval(string expression, string format)
        {
            return DataBinder.Eval(this.Page.GetDataItem(), expression, format);
        }
    }
}
