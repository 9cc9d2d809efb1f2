/*
 * Creates a new service application from a dialog. The dialog's OK button is wired at init, and
 * server-side validation rejects a name already used by an application under the service. A valid
 * submit runs CreateApplication behind a long-operation progress page. That method ensures the
 * service, its proxy and an application pool exist, provisions a database, creates and provisions
 * the application and then its proxy, optionally joins the proxy to the default proxy group, and
 * records the name in a child list on the service. Success closes the dialog through commitPopup,
 * and any other exception goes to the error page.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Zenvera.Service;
using Zenvera.Service.Administration;
using Zenvera.Service.Helpers;

namespace Zenvera.Service.Administration
{
    /// <summary>
    /// Code-behind for CreateApplicationPage.aspx.
    /// </summary>
    public class CreateApplicationPage : BaseAdminPage
    {
        #region Controls

        protected System.Web.UI.WebControls.Literal literalDialogHeaderPageTitle;
        protected System.Web.UI.WebControls.Literal literalDialogDescription;
        protected System.Web.UI.WebControls.Panel panelError;
        protected System.Web.UI.WebControls.Label labelError;
        protected System.Web.UI.WebControls.Label labelMessage;
        protected System.Web.UI.WebControls.Label labelErrorMessage;
        protected System.Web.UI.WebControls.ValidationSummary validationSummary;
        protected System.Web.UI.WebControls.TextBox textBoxServiceName;
        protected System.Web.UI.WebControls.RequiredFieldValidator requiredFieldValidatorServiceName;
        protected System.Web.UI.WebControls.CustomValidator customValidatorServiceNameDuplicate;
        protected System.Web.UI.UserControl applicationPoolSection;
        protected System.Web.UI.WebControls.CheckBox checkBoxIncludeInDefaultProxy;
        protected System.Web.UI.UserControl databaseSettings;
        protected InputFormTextBox DatabaseName;

        #endregion

        #region Protected methods

        /// <summary>
        /// The handler is attached during Init so it is in place before ASP.NET raises postback
        /// events; without it the master page's OK button would post back without creating
        /// anything.
        /// </summary>
        protected void Page_Init(object sender, EventArgs e)
        {
            ((DialogMaster)Page.Master).OkButton.Click += OkButton_Click;
        }

        protected void Page_Load(object sender, EventArgs e)
        {
        }

        protected void Page_Error(object sender, EventArgs e)
        {
            Exception exc = Server.GetLastError();
        }

        protected void OkButton_Click(object sender, EventArgs e)
        {
            // Validate runs every validator on the server, including the duplicate-name check
            // below; when IsValid is false nothing is created and the dialog re-renders with its
            // validation summary.
            Validate();
            if (IsValid)
            {
                CreateApplication();
            }
        }

        protected void CustomValidatorServiceNameDuplicate_ServerValidate(object sender, System.Web.UI.WebControls.ServerValidateEventArgs e)
        {
            if (e == null)
            {
                throw new System.ArgumentNullException("e");
            }

            // Trimming matches CreateApplication, which also trims before naming the application,
            // so "Reports " and "Reports" count as the same name.
            string serviceApplicationName = e.Value.Trim();
            // GetOrCreateService gives a parent id to search under even before the service exists.
            ZenveraService service = ZenveraService.GetOrCreateService();

            // GetObject looks up a persisted farm object by name, parent id and type; a hit means
            // an application with this name already exists under the service, so the name is
            // rejected.
            ZenveraServiceApplication app = SPFarm.Local.GetObject(serviceApplicationName, service.Id, typeof(ZenveraServiceApplication)) as ZenveraServiceApplication;

            if (app != null)
            {
                e.IsValid = false;
                return;
            }

            e.IsValid = true;
        }

        #endregion

        #region Private helpers

        private void CreateApplication()
        {
            using (SPLongOperation operation = new SPLongOperation(this))
            {
                operation.LeadingHTML = System.Web.HttpContext.GetGlobalResourceObject("Zenvera.Service.ServiceAdminResources", "CreateOperationLeadingHtml", System.Globalization.CultureInfo.CurrentCulture).ToString();
                operation.TrailingHTML = System.Web.HttpContext.GetGlobalResourceObject("Zenvera.Service.ServiceAdminResources", "CreateOperationTrailingHtml", System.Globalization.CultureInfo.CurrentCulture).ToString();
                operation.Begin();

                try
                {
                    // Get or create the service ...
                    ZenveraService service = ZenveraService.GetOrCreateService();
                    ServiceHelpers.StartServiceOnServer();

                    // .. and the service proxy
                    ZenveraServiceProxy serviceProxy = ZenveraServiceProxy.GetOrCreateServiceProxy();

                    // If the control is of another type, the as-cast yields null and the next call
                    // throws, which the general catch sends to the error page.
                    IisWebServiceApplicationPoolSection appPoolSection = applicationPoolSection as IisWebServiceApplicationPoolSection;

                    // Create/get an application pool for the service application/proxy if one doesn't already exist
                    SPIisWebServiceApplicationPool appPool = appPoolSection.GetOrCreateApplicationPool();

                    // Service database
                    string databaseServer = SPWebService.ContentService.DefaultDatabaseInstance.NormalizedDataSource;
                    string databaseUser = null;
                    // The name typed in the form gets the suffix returned by
                    // DatabaseHelpers.GetGuidSuffixForDBCreation appended; the combined string,
                    // not the typed text, is the database name passed on.
                    string fullDatabaseName = DatabaseName.Text + DatabaseHelpers.GetGuidSuffixForDBCreation();
                    SPDatabaseParameters databaseParameters = SPDatabaseParameters.CreateParameters(
                                                                                        fullDatabaseName,
                                                                                        databaseServer,
                                                                                        null,
                                                                                        databaseUser,
                                                                                        null,
                                                                                        SPDatabaseParameterOptions.None);

                    ZenveraDatabase databaseParts;
                    // ProvisionDatabase fills databaseParts from these parameters, and the
                    // application is built around that object, so this step must come before the
                    // application is created.
                    DatabaseHelpers.ProvisionDatabase(databaseParameters, null, out databaseParts);

                    // Create the service application and service application proxy
                    ZenveraServiceApplication serviceApplication = new ZenveraServiceApplication(textBoxServiceName.Text.Trim(),
                                                                                        service, 
                                                                                        databaseParts, 
                                                                                        appPool);
                    // Update persists the new application to the farm before Provision runs; the
                    // proxy below is built from serviceApplication.Uri, so the application has to
                    // exist first.
                    serviceApplication.Update();
                    serviceApplication.Provision();

                    // The proxy name is the ServiceApplicationProxyNameTemplate resource formatted
                    // with the trimmed application name as argument {0}, so a template "{0} Proxy"
                    // with the name "Reports" gives "Reports Proxy".
                    ZenveraServiceApplicationProxy serviceApplicationProxy = new ZenveraServiceApplicationProxy(
                                                                                                    string.Format(System.Globalization.CultureInfo.CurrentCulture, System.Web.HttpContext.GetGlobalResourceObject("Zenvera.Service.ServiceAdminResources", "ServiceApplicationProxyNameTemplate", System.Globalization.CultureInfo.CurrentCulture).ToString(), textBoxServiceName.Text.Trim()),
                                                                                                    serviceProxy,
                                                                                                    serviceApplication.Uri);
                    serviceApplicationProxy.Update();
                    serviceApplicationProxy.Provision();

                    // The proxy joins the default group only when the box is ticked, and the
                    // group's Update call is what saves that membership.
                    if (checkBoxIncludeInDefaultProxy.Checked)
                    {
                        SPServiceApplicationProxyGroup group = SPServiceApplicationProxyGroup.Default;
                        group.Add(serviceApplicationProxy);
                        group.Update();
                    }

                    // Add instance name to list of LSA instances
                    ServiceApplicationInstanceNames instanceNames = service.GetChild<ServiceApplicationInstanceNames>("lsaServiceApplicationInstanceNames");
                    // The name list is created on first use with the service as its parent, and on
                    // later runs it is found again under that child name.
                    if(instanceNames == null) instanceNames = new ServiceApplicationInstanceNames(service);
                    
                    instanceNames.InstanceNames.Add(textBoxServiceName.Text.Trim());
                    
                    instanceNames.Update();

                    // commitPopup signals the hosting dialog that the operation succeeded, so the
                    // dialog closes.
                    operation.EndScript("window.frameElement.commitPopup();");
                }
                catch (System.Threading.ThreadAbortException)
                {
                    // EndScript ends the response, which aborts the thread: everything was created.
                }
                catch (System.Exception exc)
                {
                    // Any other failure shows the full exception text, stack trace included, on
                    // the error page; objects created before the failure stay in place.
                    Microsoft.SharePoint.Utilities.SPUtility.TransferToErrorPage(exc.ToString());
                }
            }
        }

        #endregion
    }
}
