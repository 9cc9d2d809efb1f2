using System;
using Microsoft.SharePoint.WebControls;

using Microsoft.SharePoint;
using System.Web.UI.WebControls;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint.Utilities;

namespace Zenvera.Service.Administration
{
    /// <summary>
    /// Layouts page for administration. The protected controls are bound from its markup.
    /// </summary>
    public class rauAdministration : Microsoft.SharePoint.WebControls.LayoutsPageBase
    {

        protected Zenvera.Service.WebControls.FormattedStringWithRauApplicationId rauAdminTitleId;
        protected Zenvera.Service.WebControls.FormattedStringWithRauApplicationId rauAdminTitleAreaId;
        protected System.Web.UI.WebControls.SiteMapDataSource rauSiteMap;
        protected System.Web.UI.WebControls.Literal Literal1a;
        protected System.Web.UI.WebControls.Repeater Repeater1a;
        protected System.Web.UI.WebControls.Literal Literal1b;
        protected System.Web.UI.WebControls.Repeater Repeater1b;
        protected System.Web.UI.WebControls.Literal Literal1c;
        protected System.Web.UI.WebControls.Repeater Repeater1c;

        ZenveraServiceApplication rauServiceAppFromAppId;

        protected void Page_Load(object sender, EventArgs e)
        {

        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            // The service application is looked up once, when child controls are built, from the
            // current request, and kept in a field for the rest of the page's lifetime.
            rauServiceAppFromAppId = ZenveraAdminPageBase.GetRauApplicationByQspAppId(Page.Request, false);
        }

        protected override void OnPreRender(EventArgs e)
        {

            base.OnPreRender(e);

        }
    }
}
