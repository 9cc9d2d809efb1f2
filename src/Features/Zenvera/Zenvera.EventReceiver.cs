/*
 * Outside Central Administration, stops activation of a web-scoped feature unless two checks pass:
 * the solution package is deployed to the web's application, and the licence lookup reports a
 * valid licence. Each failed check throws an SPException, which aborts activation. In the Central
 * Administration web application, no checks run.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Zenvera.Service;
using Microsoft.SharePoint.ApplicationPages.ClientPickerQuery;
using Zenvera.Service.Client;


namespace Zenvera.Service.Features.Zenvera
{
    [Guid("38dc6329-ccac-4eef-a0a2-9e2d52aac5f1")]
    public class ZenveraEventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // The feature's parent is cast to SPWeb, so this receiver expects a web-scoped
            // feature. Any other scope throws InvalidCastException here.
            SPWeb web = (SPWeb)properties.Feature.Parent;
            SPSite site = web.Site;
            SPWebApplication webApplication = (site.WebApplication);

            if (site.WebApplication.IsAdministrationWebApplication == false)
            {   // we're not in central admin land
                SPSolution rauSolution = SPFarm.Local.Solutions["zenvera.service.wsp"];
                // The solution is looked up by its package name in the local farm. Activation
                // fails unless this web application is among its deployments.
                if (rauSolution.DeployedWebApplications.Contains(webApplication) == false)
                {
                    throw new SPException(serviceConsts.WEBAPPLICATIONWSPMISSING);
                }
                PIDServiceDataResult pidData = Services.GetPIDServiceDataInternal(false);
                // Only LicenceIsValid is checked here; whatever else pidData carries does not
                // block activation.
                if (pidData.LicenceIsValid == false)
                {   // if we get an invalid licence server then throw exception to prevent operation so it does not fail later
                    //  any other error returned is probable transient hence allows activation
                    SPException rauException = new SPException(serviceConsts.ZENVERANOTLICENCED);
                    throw rauException;
                }
            }
        }   // public override void FeatureActivated(Mi
    }   // public class ZenveraEventReceiver
}
