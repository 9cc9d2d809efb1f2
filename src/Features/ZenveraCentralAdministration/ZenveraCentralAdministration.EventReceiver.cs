/*
 * Feature receiver for a site-scoped feature that manages a fixed set of admin pages and two
 * dependent features. When activated in a site collection outside the Central Administration web
 * application, it deletes the listed pages from the root web and stops. In Central Administration,
 * it activates one site-scoped and one web-scoped feature if they are not already present.
 * Deactivation deletes the pages and removes both features when present. Uninstalling deletes the
 * pages, using Central Administration's first site collection when the properties carry no
 * Feature. Each override first sets up the shared trace details and this instance's logger.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using Zenvera.Service.Administration;
using Zenvera.Service.Helpers;
using Zenvera.SharePoint.Extensions;

namespace Zenvera.Service.Features.ZenveraCentralAdministration
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("9ba69315-06d4-4d85-b2a9-3deba7fe0c6c")]
    public class ZenveraCentralAdministrationEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Per instance, so each override calls InitialiseDiagnostics itself before tracing; no
        /// constructor sets it.
        /// </summary>
        private RAULogger rauLogger;

        /// <summary>
        /// Static, so all receiver instances share it; the helper assigns it under _lock.
        /// </summary>
        public static TraceDetails traceDetails = null;
        static object _lock = new object();

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);

            SPSite site;
            // TryCastToSiteCollection returns false for a web, web application or farm parent, so
            // any non-site scope throws here before anything is changed.
            if (!properties.TryCastToSiteCollection(out site))
                throw new Exception("Feature scope mismatch, Feature was not a Site scoped feature");

            Diagnostics.TraceToDeveloper("ZenveraCentralAdministrationEventReceiver for "
                + site.Url, 0, TraceSeverity.Unexpected, ref rauLogger, traceDetails);

            // Ordinary site collections get only the page cleanup, so pages left over from this
            // module never stay outside Central Administration.
            if (!site.WebApplication.IsAdministrationWebApplication)
            {
                ZenveraCentralAdministrationEventReceiver.KillModuleFiles(properties, site, ref rauLogger, ref traceDetails);
                // if this isn't the Zenvera Central Administration site collection then quietly bail out
                return;
            }

            // The null check means activating again adds each dependent feature only when it is
            // not already active.
            if (site.Features[new Guid("a125666f-28f5-4171-93e3-82ae3712d409")] == null)
                site.Features.Add(new Guid("a125666f-28f5-4171-93e3-82ae3712d409"));

            // The second feature is web-scoped, so it is checked and added on the root web's
            // collection rather than the site's.
            if (site.RootWeb.Features[new Guid("13cd48be-f4e6-46a5-b3ca-a198dafda3dc")] == null)
                site.RootWeb.Features.Add(new Guid("13cd48be-f4e6-46a5-b3ca-a198dafda3dc"));
        }


        /// <summary>
        /// Each name is tried independently: a failure is traced and the loop moves on, so one bad
        /// file never stops the rest from being removed.
        /// </summary>
        public static void KillModuleFiles(SPFeatureReceiverProperties properties, SPSite site,
            ref RAULogger rauLogger, ref TraceDetails traceDetails)
        {
            string[] filesToKill = new string[] { "lfsowners.aspx", "lfsdiagnostics.aspx", "lfsemailtemplates.aspx", 
                "lfsreaders.aspx", "lfsaudituandg.aspx", "lfslicensing.aspx", "lfsuploadlic.aspx" };
            SPFile f;

            foreach (string sFilename in filesToKill)
            {
                try
                {
                    f = site.RootWeb.Files[sFilename];
                    // Exists skips names that were never provisioned or were already removed; the
                    // 'deleted' trace below is written in either case.
                    if (f.Exists)
                        f.Delete();
                    Diagnostics.TraceToDeveloper(string.Format("KillModuleFiles() File: {0} deleted",
                        sFilename), 0, TraceSeverity.Unexpected, ref rauLogger, traceDetails);
                }
                catch (Exception excep)
                {
                    Diagnostics.TraceToDeveloper("KillModuleFiles() EXCEPTION: " + excep.Message, 0,
                        TraceSeverity.Unexpected, ref rauLogger, traceDetails);
                }
            }

        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);

            SPSite site;
            if (!properties.TryCastToSiteCollection(out site))
                throw new Exception("Feature scope mismatch, Feature was not a Site scoped feature");

            // Pages are removed before the dependent features are deactivated.
            KillModuleFiles(properties, site, ref rauLogger, ref traceDetails);

            // Each removal is done only when the feature is active, so deactivating more than once
            // leaves nothing half-done.
            if (site.Features[new Guid("a125666f-28f5-4171-93e3-82ae3712d409")] != null)
                site.Features.Remove(new Guid("a125666f-28f5-4171-93e3-82ae3712d409"));

            if (site.RootWeb.Features[new Guid("13cd48be-f4e6-46a5-b3ca-a198dafda3dc")] != null)
                site.RootWeb.Features.Remove(new Guid("13cd48be-f4e6-46a5-b3ca-a198dafda3dc"));
         }

        /// <summary>
        /// Uninstalling also removes the admin pages. SharePoint gives no feature here, so they are
        /// removed from Central Administration's site collection.
        /// </summary>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);
            SPSite site;
            // Sites[0] is the first site collection of the local Central Administration web
            // application, where activation placed the pages.
            if (properties.Feature == null)
                site = SPAdministrationWebApplication.Local.Sites[0];
            else if (!properties.TryCastToSiteCollection(out site))
                throw new Exception("Feature scope mismatch, Feature was not a Site scoped feature");

            KillModuleFiles(properties, site, ref rauLogger, ref traceDetails);
        }
    }
}
