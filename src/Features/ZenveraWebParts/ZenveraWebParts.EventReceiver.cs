/*
 * Manages a site-collection feature. In Central Administration, activation stamps the root web
 * with a site-identity property and adds one web part to each of a fixed set of admin pages. In
 * any other web application, it checks that the solution is deployed there, hands off to
 * KillModuleFiles on the Central Administration receiver and returns. Deactivation deletes a fixed
 * list of pages and web part catalogue files from the root web, and uninstalling only writes a
 * trace. Each entry point calls ServiceHelpers.InitialiseDiagnostics with _lock, traceDetails and
 * rauLogger by ref before its first Diagnostics.TraceToDeveloper call, because those calls rely on
 * the values it fills in.
 */
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Zenvera.Service.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.ApplicationPages;
using Microsoft.SharePoint.ApplicationPages.ClientPickerQuery;
using System.Data.SqlTypes;
using Zenvera.Service;
using System.IO;

using Zenvera;
using Zenvera.SharePoint.Common;
using Microsoft.SharePoint.PowerShell;
using CommonServiceLocator;
using Zenvera.Service.Administration;
using System;
using System.Resources;
using System.Reflection;
using System.ServiceModel;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.Adapters;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Zenvera.Service.Helpers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;


namespace Zenvera.Service.Features.ZenveraWebParts
{
	[Guid("18977678-10bf-4526-a664-f1d8c7e41f1b")]
	public class ZenveraWebPartsEventReceiver : SPFeatureReceiver
	{
        /// <summary>
        /// Root-web-relative page names visited in FeatureActivated. A name here without a matching
        /// case in the switch is opened but gets no web part.
        /// </summary>
        private static string[] rauAdminPages = new string[] {"lfsaudituandg.aspx","lfsreaders.aspx","lfsowners.aspx","lfsdiagnostics.aspx","lfsemailtemplates.aspx","lfslicensing.aspx" };
		
		// delete these ones as they will be created by 1.0.3 site activation features (and templates)
        private static string[] filesToDelete = new string[] { "lfsowners.aspx","lfsaudituandg.aspx","lfsreaders.aspx","lfsdiagnostics.aspx", "lfsemailtemplates.aspx", 
				"lfslicensing.aspx", "lfsuploadlic.aspx", 
                "_catalogs/wp/lfsUsersAndGroupsWebPart.webpart", "_catalogs/wp/lfsActiveNotificationsWebPart.webpart", "_catalogs/wp/lfsAdminSettingsWebPart.webpart",
                "_catalogs/wp/rauNotificationsSummaryWebPart.webpart", "_catalogs/wp/DefaultEmailTemplatesWebPart.webpart", "_catalogs/wp/lfslicensing.webpart" };

        /// <summary>
        /// Static and public, so every receiver instance shares one TraceDetails, which
        /// InitialiseDiagnostics assigns through ref.
        /// </summary>
        static public TraceDetails traceDetails = null;
        /// <summary>
        /// A single static object shared by all instances and passed by ref to
        /// InitialiseDiagnostics.
        /// </summary>
        private static Object _lock = new Object();
        /// <summary>
        /// Per-instance logger that InitialiseDiagnostics fills in; each entry point therefore
        /// initialises it again before tracing.
        /// </summary>
        private RAULogger rauLogger;

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
      {
            // The parent is cast to SPSite, so this receiver expects a site-collection-scoped
            // feature.
            SPSite site = (SPSite)properties.Feature.Parent;
            SPWebApplication webApplication = (site.WebApplication);

            // The deployment check is skipped in Central Administration. Elsewhere a missing
            // deployment throws before any diagnostics are set up.
            if (site.WebApplication.IsAdministrationWebApplication == false)
            {
                SPSolution rauSolution = SPFarm.Local.Solutions["zenvera.service.wsp"];
                if (rauSolution.DeployedWebApplications.Contains(webApplication) == false)
                {
                    throw new SPException(serviceConsts.WEBAPPLICATIONWSPMISSING);
                }
            }

            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);

            // only need the web parts in central admin
            if (site.WebApplication.IsAdministrationWebApplication == false)
            {
                // Outside Central Administration, the feature properties, the site and the
                // diagnostics state are passed to KillModuleFiles. Activation then ends without
                // touching the property bag or web parts.
                global::Zenvera.Service.Features.ZenveraCentralAdministration.ZenveraCentralAdministrationEventReceiver.KillModuleFiles(properties, site, ref rauLogger, ref  traceDetails);
                return;
            }
            // we're in central admin
            
            SPWeb theRootWeb = site.RootWeb;

            // id;url;content db name;web app id;web app name
            string siteIdentity = String.Format("{0};{1};{2};{3};{4}", site.ID.ToString(), site.Url, site.ContentDatabase.Name, site.WebApplication.Id, site.WebApplication.Name);
            // The identity string joins site ID, URL, content database name, web application Id
            // and name with semicolons, for example "guid;url;dbname;guid;name". It is added only
            // when the key is absent, so reactivating keeps the first stored value. Update
            // persists the property bag change.
            if (theRootWeb.AllProperties.ContainsKey(serviceConsts.RAUProperties.RAU_SiteIdentity.ToString()) == false)
            {   // 2.9.2 set the RAU_SiteIdentity, if needed
                theRootWeb.AllProperties.Add(serviceConsts.RAUProperties.RAU_SiteIdentity.ToString(), siteIdentity);
                theRootWeb.Update();
            }
            XmlDocument xd = new XmlDocument();
            XmlElement p = xd.CreateElement("p");
            XmlAttribute pAlignRight = xd.CreateAttribute("align");
            pAlignRight.Value = "right";
            p.Attributes.Append(pAlignRight);
            p.InnerText = "<b>UNDER CONSTRUCTION</b>";

            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);

            // The trace uses the logger and details set up by the InitialiseDiagnostics call just
            // above.
            Diagnostics.TraceToDeveloper(string.Format("FeatureActivated"), 2000, TraceSeverity.Verbose, ref rauLogger, traceDetails);

                // Pages missing from the root web are traced at Monitorable severity and skipped.
                // Each existing page gets a limited web part manager scoped to shared
                // personalization.
                foreach (string rauAdminPage in rauAdminPages)
                {
                SPFile rauFile = theRootWeb.GetFile(rauAdminPage);
                if (!rauFile.Exists)
                {
                    Diagnostics.TraceToDeveloper(string.Format(" file {0} not found?", rauAdminPage), 2000, TraceSeverity.Monitorable, ref rauLogger, traceDetails);
                } else {
                    SPLimitedWebPartManager manager = rauFile.GetLimitedWebPartManager(PersonalizationScope.Shared);
                    // The finally block disposes the manager even when AddWebPart or Update
                    // throws. The exception still propagates and ends the loop for the remaining
                    // pages.
                    try
                    {
                        Diagnostics.TraceToDeveloper(string.Format(" Adding webparts to page: {0}", rauAdminPage), 2000, TraceSeverity.Verbose, ref rauLogger, traceDetails);
                        // Each case adds one web part with no chrome and AllowClose false into the
                        // "FullPage" zone, then saves the page with rauFile.Update. Most cases use
                        // zone index 0; lfsreaders.aspx and lfsdiagnostics.aspx use 1.
                        switch (rauAdminPage)
                        {
                            case "lfslicensing.aspx":
                                lfsLicensingWebPart LicensingWebPart = new lfsLicensingWebPart();
                                LicensingWebPart.Title = "lfs Licensing Web Part";
                                LicensingWebPart.ChromeType = PartChromeType.None;
                                LicensingWebPart.AllowClose = false;
                                manager.AddWebPart(LicensingWebPart, "FullPage", 0);
                                Diagnostics.TraceToDeveloper(" lfsLicensingWebPart() added", 2000, TraceSeverity.Verbose, ref rauLogger, traceDetails);
                                rauFile.Update();
                                break;

                            case "lfsaudituandg.aspx":
                                lfsUsersAndGroupsWebPart oUsersAndGroupsWebPart = new lfsUsersAndGroupsWebPart();
                                oUsersAndGroupsWebPart.Title = "lfs Users And Groups Web Part";
                                oUsersAndGroupsWebPart.ChromeType = PartChromeType.None;
                                oUsersAndGroupsWebPart.AllowClose = false;
                                manager.AddWebPart(oUsersAndGroupsWebPart, "FullPage", 0);
                                Diagnostics.TraceToDeveloper(" lfsUsersAndGroupsWebPart() added", 2000, TraceSeverity.Verbose, ref rauLogger, traceDetails);
                                rauFile.Update();
                                break;

                            case "lfsowners.aspx":
                                rauNotificationsSummaryWebPart onSummaryWebPart = new rauNotificationsSummaryWebPart();
                                onSummaryWebPart.Title = "lfs Notifications Summary Web Part";
                                onSummaryWebPart.ChromeType = PartChromeType.None;
                                onSummaryWebPart.AllowClose = false;
                                manager.AddWebPart(onSummaryWebPart, "FullPage", 0);
                                Diagnostics.TraceToDeveloper(" rauNotificationsSummaryWebPart() added", 2000, TraceSeverity.Verbose, ref rauLogger, traceDetails);
                                rauFile.Update();
                                break;

                            case "lfsreaders.aspx":
                                lfsActiveNotificationsWebPart oActiveNotificationsWebPart = new lfsActiveNotificationsWebPart();
                                oActiveNotificationsWebPart.Title = "lfs Active Notifications Web Part";
                                oActiveNotificationsWebPart.ChromeType = PartChromeType.None;
                                oActiveNotificationsWebPart.AllowClose = false;
                                manager.AddWebPart(oActiveNotificationsWebPart, "FullPage", 1);
                                    Diagnostics.TraceToDeveloper(" lfsActiveNotificationsWebPart() added", 2000, TraceSeverity.Verbose, ref rauLogger, traceDetails);
                                    rauFile.Update();
                                break;
                            case "lfsdiagnostics.aspx":
                                lfsAdminSettingsWebPart oAdminSettingsWebPart = new lfsAdminSettingsWebPart();
                                oAdminSettingsWebPart.Title = "Open in new window";
                                oAdminSettingsWebPart.ChromeType = PartChromeType.None;
                                oAdminSettingsWebPart.AllowClose = false;
                                manager.AddWebPart(oAdminSettingsWebPart, "FullPage", 1);
                                rauFile.Update();
                                break;
                            case "lfsemailtemplates.aspx":
                                DefaultEmailTemplatesWebPart oEmailTemplatesWebPart = new DefaultEmailTemplatesWebPart();
                                oEmailTemplatesWebPart.Title = "DefaultEmailTemplatesWebPart";
                                oEmailTemplatesWebPart.ChromeType = PartChromeType.None;
                                oEmailTemplatesWebPart.AllowClose = false;
                                manager.AddWebPart(oEmailTemplatesWebPart, "FullPage", 0);
                                rauFile.Update();
                                break;

                            // Reached only by page names without a case; all six entries in
                            // rauAdminPages currently have one.
                            default:
                                break;
                        }
                    }
                    finally
                    {
                        if (manager != null)
                        {
                            manager.Dispose();
                        }
                    }
                }
            }
        }

      /// <summary>
      /// Works on the root web of the parent site. For each entry in filesToDelete it deletes the
      /// file if it exists and traces the outcome either way. Entries are relative to the root web,
      /// including the _catalogs/wp web part files. An absent file is not an error.
      /// </summary>
      public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);
            SPWeb theWeb = ((SPSite)properties.Feature.Parent).RootWeb;
            Diagnostics.TraceToDeveloper($" Deleting files deployed via Module for: {theWeb.Url} ({theWeb.Title})", 2000, TraceSeverity.Verbose, ref rauLogger, traceDetails);
            foreach (string fileToDelete in filesToDelete)
            {
                SPFile theFile = theWeb.GetFile(fileToDelete);
                bool exists = theFile.Exists;
                if (exists)
                {
                    theFile.Delete();
                }
                // For example, "lfsowners.aspx" gives " File: lfsowners.aspx successfully deleted"
                // when the file existed, or " File: lfsowners.aspx was not  deleted" when it did
                // not.
                string msg = String.Format(" File: {0} {1} deleted", fileToDelete, !exists ? "was not " : "successfully");
                Diagnostics.TraceToDeveloper(msg, 2000, TraceSeverity.Verbose, ref rauLogger, traceDetails);
            }

        }

        /// <summary>
        /// Only sets up diagnostics and records a verbose trace; no files or settings are changed
        /// on uninstall.
        /// </summary>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);
            Diagnostics.TraceToDeveloper("ZenveraWebParts.FeatureUninstalling()", 2000, TraceSeverity.Verbose, ref rauLogger, traceDetails);
        }
	}
}
