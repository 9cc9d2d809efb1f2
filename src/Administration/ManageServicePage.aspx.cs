/*
 * Shows a status dashboard for the service and lets an administrator install or remove it. On the
 * first request the page reads the farm's service and service proxy and sets status texts, images
 * and buttons according to whether each exists. It then builds one row for each web front-end,
 * application or single-server machine describing its service instance, and binds the service's
 * applications. Each button runs its work inside a long operation and then redirects back to
 * ManageService.aspx, so the new GET request rebuilds every status from the farm.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.ApplicationPages;
using Microsoft.SharePoint.WebControls;

namespace Zenvera.Service.Administration
{
    public class ManageServicePage : BaseAdminPage
    {
        #region Controls

        protected System.Web.UI.WebControls.Literal literalPageTitle;
        protected System.Web.UI.WebControls.Literal literalPageTitleInTitleArea;
        protected System.Web.UI.WebControls.Literal literalPageDescription;
        protected System.Web.UI.WebControls.Panel panelError;
        protected System.Web.UI.WebControls.Label labelError;
        protected System.Web.UI.WebControls.Panel panelMain;
        protected System.Web.UI.WebControls.Label labelMessage;
        protected System.Web.UI.WebControls.Label labelErrorMessage;
        protected System.Web.UI.WebControls.ValidationSummary validationSummary;
        protected System.Web.UI.UserControl serviceStatusSection;
        protected System.Web.UI.WebControls.Image imageServiceStatus;
        protected System.Web.UI.WebControls.Literal literalServiceStatus;
        protected System.Web.UI.WebControls.Image imageServiceProxyStatus;
        protected System.Web.UI.WebControls.Literal literalServiceProxyStatus;
        protected System.Web.UI.WebControls.Button buttonInstallService;
        protected System.Web.UI.WebControls.Button buttonRemoveService;
        protected System.Web.UI.UserControl serviceInstanceStatusSection;
        protected System.Web.UI.WebControls.GridView gridViewInstanceStatus;
        protected System.Web.UI.WebControls.Button buttonInstallServiceInstances;
        protected System.Web.UI.UserControl serviceApplicationStatusSection;
        protected System.Web.UI.WebControls.GridView gridViewApplicationStatus;

        #endregion

        #region Protected methods

        protected void Page_Load(object sender, EventArgs e)
        {
            // Postbacks skip the rebuild because controls keep their view state and every button
            // handler redirects anyway.
            if (!Page.IsPostBack)
            {
                // GetValue<T> returns null when no object of that type is registered, and each
                // null leads to the not-installed branches below.
                ZenveraService service = SPFarm.Local.Services.GetValue<ZenveraService>();
                ZenveraServiceProxy serviceProxy = SPFarm.Local.ServiceProxies.GetValue<ZenveraServiceProxy>();

                #region Determine Service Installation Status

                if (service != null)
                {
                    literalServiceStatus.Text = System.Web.HttpContext.GetGlobalResourceObject("Zenvera.Service.ServiceAdminResources", "ManageServiceStatusLabelInstalled", System.Globalization.CultureInfo.CurrentCulture).ToString();
                    imageServiceStatus.ImageUrl = "/_admin/Zenvera.Service/ServiceInstalled.gif";
                    buttonInstallService.Visible = false;
                    buttonRemoveService.Visible = true;

                    // With the service installed, the instance and application sections appear and
                    // only the remove button is offered.
                    serviceInstanceStatusSection.Visible = true;
                    serviceApplicationStatusSection.Visible = true;
                    
                }
                else
                {
                    literalServiceStatus.Text = System.Web.HttpContext.GetGlobalResourceObject("Zenvera.Service.ServiceAdminResources", "ManageServiceStatusLabelNotInstalled", System.Globalization.CultureInfo.CurrentCulture).ToString();
                    imageServiceStatus.ImageUrl = "/_admin/Zenvera.Service/ServiceNotInstalled.gif";
                    buttonInstallService.Visible = true;
                    buttonRemoveService.Visible = false;
                    // This button is hidden only here; when the service exists it keeps whatever
                    // visibility the markup gives it.
                    buttonInstallServiceInstances.Visible = false;

                    serviceInstanceStatusSection.Visible = false;
                    serviceApplicationStatusSection.Visible = false;
                }

                // The proxy is checked separately, so the page can show the service installed
                // while its proxy is missing, or the reverse.
                if (serviceProxy != null)
                {
                    imageServiceProxyStatus.ImageUrl = "/_admin/Zenvera.Service/ServiceInstalled.gif";
                    literalServiceProxyStatus.Text = System.Web.HttpContext.GetGlobalResourceObject("Zenvera.Service.ServiceAdminResources", "ManageServiceStatusLabelInstalled", System.Globalization.CultureInfo.CurrentCulture).ToString();
                }
                else
                {
                    imageServiceProxyStatus.ImageUrl = "/_admin/Zenvera.Service/ServiceNotInstalled.gif";
                    literalServiceProxyStatus.Text = System.Web.HttpContext.GetGlobalResourceObject("Zenvera.Service.ServiceAdminResources", "ManageServiceStatusLabelNotInstalled", System.Globalization.CultureInfo.CurrentCulture).ToString();
                }
                #endregion

                #region Load Service Instances

                List<ServiceInstanceStatus> instanceStatus = new List<ServiceInstanceStatus>();
                foreach (SPServer server in SPFarm.Local.Servers)
                {
                    // Only these three roles are listed, and servers with any other role get no
                    // row.
                    if (server.Role == SPServerRole.WebFrontEnd ||
                        server.Role == SPServerRole.Application ||
                        server.Role == SPServerRole.SingleServer)
                    {
                        ServiceInstanceStatus status = new ServiceInstanceStatus();
                        status.ServerName = server.Name;
                        // Guid.ToString() yields hex digits and hyphens, which UrlEncode leaves
                        // unchanged, so the stored value equals the plain id.
                        status.ServerId = HttpUtility.UrlEncode(server.Id.ToString());
                        // The row is added before its status fields are set; because it is a
                        // reference, the assignments below still appear in the bound list.
                        instanceStatus.Add(status);

                        ZenveraServiceInstance serviceInstance = server.ServiceInstances.GetValue<ZenveraServiceInstance>();

                        // There are three outcomes: no instance on the server means not installed,
                        // with the failure icon; an Online instance means started; any other
                        // status, such as disabled, counts as installed but stopped and gets the
                        // error icon.
                        if (serviceInstance == null)
                        {
                            status.ServerStatus = System.Web.HttpContext.GetGlobalResourceObject("Zenvera.Service.ServiceAdminResources", "ManageServiceInstanceStatusNotInstalled", System.Globalization.CultureInfo.CurrentCulture).ToString();
                            status.IsInstalled = false;
                            status.ServerStatusImage = "/_admin/Zenvera.Service/HLTHFAIL.PNG";
                        }
                        else if (serviceInstance.Status == SPObjectStatus.Online)
                        {
                            status.ServerStatus = System.Web.HttpContext.GetGlobalResourceObject("Zenvera.Service.ServiceAdminResources", "ManageServiceInstanceStatusStarted", System.Globalization.CultureInfo.CurrentCulture).ToString();
                            status.IsInstalled = true;
                            status.ServerStatusImage = "/_admin/Zenvera.Service/HLTHSUCC.PNG";
                        }
                        else
                        {
                            status.ServerStatus = System.Web.HttpContext.GetGlobalResourceObject("Zenvera.Service.ServiceAdminResources", "ManageServiceInstanceStatusStopped", System.Globalization.CultureInfo.CurrentCulture).ToString();
                            status.IsInstalled = true;
                            status.ServerStatusImage = "/_admin/Zenvera.Service/HLTHERR.PNG";
                        }
                    }
                }

                // The grid is bound even when the list is empty, for example in a farm with no
                // server in the listed roles.
                gridViewInstanceStatus.DataSource = instanceStatus;
                gridViewInstanceStatus.DataBind();


                #endregion

                #region Load Service Applications

                
                if (service != null)
                {
                    // service.Applications is bound directly, so the grid's columns read
                    // properties of the application objects themselves.
                    gridViewApplicationStatus.DataSource = service.Applications;
                    gridViewApplicationStatus.DataBind();
                }
                #endregion
            }
        }

        #endregion

        #region Button handlers

        /// <summary>
        /// The service must exist before instances can be created for it, and the proxy is then
        /// created or reused; unlike the instances button, this handler also ensures the proxy.
        /// </summary>
        protected void ButtonInstallService_Click(object sender, EventArgs e)
        {
            using (SPLongOperation operation = new SPLongOperation(this))
            {
                operation.LeadingHTML = System.Web.HttpContext.GetGlobalResourceObject("Zenvera.Service.ServiceAdminResources", "ManageServiceInstallOperationLeadingHtml", System.Globalization.CultureInfo.CurrentCulture).ToString();
                operation.TrailingHTML = System.Web.HttpContext.GetGlobalResourceObject("Zenvera.Service.ServiceAdminResources", "ManageServiceInstallOperationTrailingHtml", System.Globalization.CultureInfo.CurrentCulture).ToString();
                operation.Begin();

                ZenveraService service = ZenveraService.GetOrCreateService();
                ZenveraServiceInstance.CreateServiceInstances(service);
                ZenveraServiceProxy.GetOrCreateServiceProxy();

                // End redirects to the management page, whose non-postback load shows the new
                // state; an exception thrown above skips this redirect.
                operation.End("/_admin/Zenvera.Service/ManageService.aspx");
            }
        }

        protected void ButtonRemoveService_Click(object sender, EventArgs e)
        {
            using (SPLongOperation operation = new SPLongOperation(this))
            {
                operation.LeadingHTML = System.Web.HttpContext.GetGlobalResourceObject("Zenvera.Service.ServiceAdminResources", "ManageServiceRemoveOperationLeadingHtml", System.Globalization.CultureInfo.CurrentCulture).ToString();
                operation.TrailingHTML = System.Web.HttpContext.GetGlobalResourceObject("Zenvera.Service.ServiceAdminResources", "ManageServiceRemoveOperationTrailingHtml", System.Globalization.CultureInfo.CurrentCulture).ToString();
                operation.Begin();

                // RemoveService performs the removal, and after the redirect the service lookup in
                // Page_Load decides which buttons appear.
                ZenveraService.RemoveService();

                operation.End("/_admin/Zenvera.Service/ManageService.aspx");
            }
        }

        protected void ButtonInstallServiceInstances_Click(object sender, EventArgs e)
        {
            using (SPLongOperation operation = new SPLongOperation(this))
            {
                operation.LeadingHTML = System.Web.HttpContext.GetGlobalResourceObject("Zenvera.Service.ServiceAdminResources", "ManageServiceInstallServiceInstancesOperationLeadingHtml", System.Globalization.CultureInfo.CurrentCulture).ToString();
                operation.TrailingHTML = System.Web.HttpContext.GetGlobalResourceObject("Zenvera.Service.ServiceAdminResources", "ManageServiceInstallServiceInstancesOperationTrailingHtml", System.Globalization.CultureInfo.CurrentCulture).ToString();
                operation.Begin();

                // This ensures the service and creates its instances, which covers servers without
                // an instance while the service exists; the proxy is left untouched.
                ZenveraService service = ZenveraService.GetOrCreateService();
                ZenveraServiceInstance.CreateServiceInstances(service);
                operation.End("/_admin/Zenvera.Service/ManageService.aspx");
            }
        }

        #endregion

        /// <summary>
        /// Row model for gridViewInstanceStatus, filled in Page_Load; IsInstalled is false only
        /// when the server has no service instance at all.
        /// </summary>
        protected class ServiceInstanceStatus
        {
            public string ServerName { get; set; }
            public string ServerStatus { get; set; }
            public string ServerId { get; set; }
            public string ServerStatusImage { get; set; }
            public bool IsInstalled { get; set; }
        }
    }
}
