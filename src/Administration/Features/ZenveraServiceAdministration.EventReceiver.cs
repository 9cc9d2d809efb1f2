/*
 * Sets up and tears down this product's SharePoint farm pieces as a feature receiver. On install
 * it merges one diagnostics area and its categories into the configuration held by the config
 * manager, then applies administration application content to the local server. On activation it
 * makes sure the farm service and proxy exist, creates a service instance on the local server and
 * replaces three timer jobs with new daily-scheduled ones. Deactivation removes the proxy, local
 * instance, jobs and service, and uninstall removes the categories built from the same static
 * type-to-category map, dropping areas left empty.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Zenvera.Service.Helpers;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Zenvera.SharePoint.Common.ServiceLocation;
using Zenvera.Service.Properties;
using Zenvera.SharePoint.Common.Configuration;
using Zenvera.SharePoint.Common.Logging;
using Zenvera.Service;
using Zenvera.Service.TimerJobs;
using System.Collections.Generic;

namespace Zenvera.Service.Administration.Features
{
	/// <summary>
	/// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
	/// </summary>
	/// <remarks>
	/// The GUID attached to this class may be used during packaging and should not be modified.
	/// </remarks>

	[Guid("a31e4819-a8f8-48e2-824f-470c55848174")]
	public class ZenveraServiceAdministrationEventReceiver : SPFeatureReceiver
	{
        /// <summary>
        /// Static, so every receiver instance shares it; it is filled through the ref argument to
        /// ServiceHelpers.InitialiseDiagnostics and passed to every Diagnostics call.
        /// </summary>
        public static TraceDetails traceDetails = null;
        /// <summary>
        /// Per-instance logger, also filled by ServiceHelpers.InitialiseDiagnostics;
        /// FeatureDeactivating never initialises it.
        /// </summary>
        private RAULogger rauLogger;
        /// <summary>
        /// Shared lock object handed by ref to ServiceHelpers.InitialiseDiagnostics, so all
        /// instances work with the same object.
        /// </summary>
        private static Object _lock = new Object();
        /// <summary>
        /// Must stay declared above TypeNameToTraceCategory: static field initialisers run in
        /// textual order, so if it were declared below, the map would capture the enum's default
        /// value instead of Medium.
        /// </summary>
        private static TraceSeverity traceSeverity = TraceSeverity.Medium;
		/// <summary>
		/// The Config Manager from the Common project, used to add the diagnostics areas as a failsafe in case the areas were not 
		/// migrated from the existing project settings.
		/// </summary>
        private static IConfigManager configMgr;

        /// <summary>
        /// Lazily built by MyAreas and cached for the lifetime of this receiver instance.
        /// </summary>
        private DiagnosticsAreaCollection _myAreas;

        /// <summary>
        /// TypeNameToTraceCategory
        /// </summary>
        /// <remarks></remarks>
        public static Dictionary<string, TraceCategoryDetails> TypeNameToTraceCategory = new Dictionary<string, TraceCategoryDetails>()
        { 
            { "Zenvera.Service.Features.ZenveraWebParts.ZenveraWebPartsEventReceiver", new TraceCategoryDetails(TraceCategory.Installation.
                          ToString().Replace('_', ' '), EventSeverity.Information, traceSeverity) }, 
            { "Zenvera.Service.Administration.Features.ZenveraServiceAdministrationEventReceiver", 
                new TraceCategoryDetails(TraceCategory.Installation.ToString().Replace('_', ' '), EventSeverity.Information, traceSeverity) }, 
            { "Zenvera.Service.Features.ZenveraCentralAdministration.ZenveraCentralAdministrationEventReceiver", 
                new TraceCategoryDetails(TraceCategory.Installation.ToString().Replace('_', ' '), EventSeverity.Information, traceSeverity) },                       
            { "Zenvera.Service.Client.Services", new TraceCategoryDetails(TraceCategory.Service_Application.
                          ToString().Replace('_', ' '), EventSeverity.Error, traceSeverity) }, 
			{ "Zenvera.Service.CustomFields.rauReadingCategoryFieldControl", 
                           new TraceCategoryDetails(TraceCategory.Field_Controls.ToString().Replace('_', ' '), EventSeverity.Error, traceSeverity) }, 
			{ "Zenvera.Service.CustomFields.rauReadingCategoryShadowItemSelectFieldControl", 
                           new TraceCategoryDetails(TraceCategory.Field_Controls.ToString().Replace('_', ' '), EventSeverity.Error, traceSeverity) }, 
			{ "Zenvera.Service.Helpers.DatabaseHelpers", new TraceCategoryDetails(TraceCategory.Installation.
                          ToString().Replace('_', ' '), EventSeverity.Information, traceSeverity) }, 
			{ "Zenvera.Service.EventReceivers.Documents", new TraceCategoryDetails(TraceCategory.EventReceivers.
                          ToString().Replace('_', ' '), EventSeverity.Error, traceSeverity) }, 
			{ "Zenvera.Service.EventReceivers.ShadowListItem", new TraceCategoryDetails(TraceCategory.EventReceivers.
                          ToString().Replace('_', ' '), EventSeverity.Error, traceSeverity) }, 
			{ "Zenvera.Service.EventReceivers.DocumentLibraries", new TraceCategoryDetails(TraceCategory.EventReceivers.
                          ToString().Replace('_', ' '), EventSeverity.Error, traceSeverity) }, 
			{ "Zenvera.Service.EventReceivers.Surveys", new TraceCategoryDetails(TraceCategory.EventReceivers.
                          ToString().Replace('_', ' '), EventSeverity.Error, traceSeverity) }, 
			{ "Zenvera.Service.EventReceivers.SurveyLists", new TraceCategoryDetails(TraceCategory.EventReceivers.
                          ToString().Replace('_', ' '), EventSeverity.Error, traceSeverity) }, 
			{ "Zenvera.Service.ZenveraForSharePointWCFService", new TraceCategoryDetails(TraceCategory.Service_Application.
                          ToString().Replace('_', ' '), EventSeverity.Error, traceSeverity) }, 
			{ "Zenvera.Service.MailHelper", new TraceCategoryDetails(TraceCategory.Notification_Events_TimerJob.
                          ToString().Replace('_', ' '), EventSeverity.Error, traceSeverity) }, 
			{ "Zenvera.Service.ZenveraServiceApplication", new TraceCategoryDetails(TraceCategory.Service_Application.
                          ToString().Replace('_', ' '), EventSeverity.Error, traceSeverity) }, 
			{ "Zenvera.Service.TimerJobs.DocumentEventsJob", new TraceCategoryDetails(TraceCategory.Document_Events_TimerJob.
                          ToString().Replace('_', ' '), EventSeverity.Error, traceSeverity) }, 
			{ "Zenvera.Service.TimerJobs.ListAddedServiceJob", new TraceCategoryDetails(TraceCategory.ListAdded_Events_TimberJob.
                          ToString().Replace('_', ' '), EventSeverity.Error, traceSeverity) }, 
			{ "Zenvera.Service.TimerJobs.NotificationsServiceJob", new TraceCategoryDetails(TraceCategory.Notification_Events_TimerJob.
                          ToString().Replace('_', ' '), EventSeverity.Error, traceSeverity) }, 
			{ "Zenvera.Service.TimerJobs.UsersGroupsAndAudiencesJob", new TraceCategoryDetails(TraceCategory.Users_Groups_And_Audiences_TimerJob.
                          ToString().Replace('_', ' '), EventSeverity.Error, traceSeverity) }, 
			{ "ASP._admin_readandunderstoodservice_create_aspx", new TraceCategoryDetails(TraceCategory.Config.
                          ToString().Replace('_', ' '), EventSeverity.Error, traceSeverity) }, 
			{ "ASP._layouts_lfssettings_aspx", new TraceCategoryDetails(TraceCategory.Service_Application.
                          ToString().Replace('_', ' '), EventSeverity.Error, traceSeverity) }, 
			{ "ASP._layouts_rauacknowledgeread_aspx", new TraceCategoryDetails(TraceCategory.Service_Application.
                          ToString().Replace('_', ' '), EventSeverity.Error, traceSeverity) }, 
			{ "ASP._layouts_rauselectsurveydialog_aspx", new TraceCategoryDetails(TraceCategory.Service_Application.
                          ToString().Replace('_', ' '), EventSeverity.Error, traceSeverity) }, 
			{ "ASP._layouts_rauacknowledgereaddialog_aspx", new TraceCategoryDetails(TraceCategory.Service_Application.
                          ToString().Replace('_', ' '), EventSeverity.Error, traceSeverity) }, 
			{ "ASP._layouts_rausurveyanswers_aspx", new TraceCategoryDetails(TraceCategory.Service_Application.
                          ToString().Replace('_', ' '), EventSeverity.Error, traceSeverity) }, 
			{ "ASP._layouts_rausetsurveyanswer_aspx", new TraceCategoryDetails(TraceCategory.Service_Application.
                          ToString().Replace('_', ' '), EventSeverity.Error, traceSeverity) }, 
			{ "ASP._layouts_rausurveyanswerssummary_aspx", new TraceCategoryDetails(TraceCategory.Service_Application.
                          ToString().Replace('_', ' '), EventSeverity.Error, traceSeverity) }, 
			{ "ASP._layouts_rausetsurveyforreading_aspx", new TraceCategoryDetails(TraceCategory.Service_Application.
                          ToString().Replace('_', ' '), EventSeverity.Error, traceSeverity) }, 
			{ "ASP._layouts_rauselectsurvey_aspx", new TraceCategoryDetails(TraceCategory.Service_Application.
                          ToString().Replace('_', ' '), EventSeverity.Error, traceSeverity) }, 
			{ "NoticationsRunner.Form1", new TraceCategoryDetails(TraceCategory.Notification_Events_TimerJob.
                          ToString().Replace('_', ' '), EventSeverity.Error, traceSeverity) }, 

        };

        /// <summary>
        /// Initializes a new instance and resolves the config manager if needed.
        /// </summary>
        public ZenveraServiceAdministrationEventReceiver()
        {
            // configMgr is static, so it is resolved through the service locator on the first
            // construction only and reused by later instances.
            if (configMgr == null)
            {
                configMgr = SharePointServiceLocator.GetCurrent().GetInstance<IConfigManager>();
            }
        }

        /// <summary>
        /// MyAreas
        /// </summary>
        /// <remarks></remarks>
        private DiagnosticsAreaCollection MyAreas
        {
            get
            {
                // Built once per instance; FeatureInstalled and FeatureUninstalling both walk the
                // same result, so the categories one adds are the ones the other removes.
                if (this._myAreas == null)
                {
                    this._myAreas = new DiagnosticsAreaCollection();
                    // Every category goes into this single area, so the collection always holds
                    // exactly one area.
                    DiagnosticsArea area = new DiagnosticsArea(serviceConsts.lfsName);

                    // we need a dictionary to hold categories
                    Dictionary<string, string> categories = new Dictionary<string, string>(ZenveraServiceAdministrationEventReceiver.TypeNameToTraceCategory.Count);
                    // Many type names share a category; for example, the three Installation
                    // entries at the top of the map and DatabaseHelpers all map to "Installation".
                    // Category names come from enum names with underscores turned into spaces, so
                    // Service_Application becomes "Service Application".
                    foreach (KeyValuePair<string, TraceCategoryDetails> item in TypeNameToTraceCategory)
                    {
                        // Only the first map entry for a given category name is used, so its event
                        // and trace severities win and later entries with the same name are
                        // skipped.
                        if (!categories.ContainsKey(item.Value.TraceCategory))
                        {
                            // Keyed by category name only to detect repeats; the stored type name
                            // is not read back.
                            categories[item.Value.TraceCategory] = item.Key;
                            DiagnosticsCategory diagnosticsCategory = new DiagnosticsCategory(item.Value.TraceCategory, item.Value.EventSeverity,
                                item.Value.TraceSeverity);
                            // Second guard against adding a category that is already in the area.
                            if (!area.DiagnosticsCategories.Contains(diagnosticsCategory))
                            {
                                area.DiagnosticsCategories.Add(new DiagnosticsCategory(item.Value.TraceCategory, item.Value.EventSeverity,
                                    item.Value.TraceSeverity));
                            }
                        }
                    }

                    // The area is added only after all its categories are in place.
                    this._myAreas.Add(area);
                }
                return this._myAreas;
            }
        }

        /// <summary>
        /// Registers the diagnostics areas and applies the administration application content to the local server
        /// </summary>
        /// <param name="properties"> Features Properties </param>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            // Loads the areas already saved through the config manager; changes below stay in
            // memory until SaveConfiguration.
            DiagnosticsAreaCollection savedAreas = new DiagnosticsAreaCollection(configMgr);
            // add any diagnostics areas that haven't migrated
            foreach (DiagnosticsArea area in this.MyAreas)
            {
                // does this area exist in the configMgr?
                DiagnosticsArea foundArea = savedAreas[area.Name];
                // A missing area is added whole, with all its categories.
                if (foundArea == null)
                {
                    savedAreas.Add(area);
                }
                else
                {
                    // For an existing area only categories missing by name are added; saved
                    // categories keep their stored severities and are not overwritten.
                    foreach (DiagnosticsCategory category in area.DiagnosticsCategories)
                    {
                        DiagnosticsCategory foundCategory = foundArea.DiagnosticsCategories[category.Name];
                        if (foundCategory == null)
                        {
                            foundArea.DiagnosticsCategories.Add(category);
                        }
                    }
                }
            }
            // Persists the merged areas; without this call nothing registered above is kept.
            savedAreas.SaveConfiguration();

            // Diagnostics are initialised only after the areas are saved, and the logging calls
            // below rely on traceDetails and rauLogger being set here.
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);
            try
            {
                // apply the administration application content
                Diagnostics.TraceToDeveloper(" ZenveraServiceAdministratiionEventReceiver: FeatureInstallted calling SPWebService.AdministrationService.ApplyApplicationContentToLocalServer();)", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
                // Copies the farm's application content to Central Administration on this server,
                // so that administration files deployed by the feature become available there.
                SPWebService.AdministrationService.ApplyApplicationContentToLocalServer();
                Diagnostics.TraceToDeveloper(" ZenveraServiceAdministratiionEventReceiver: FeatureInstallted called SPWebService.AdministrationService.ApplyApplicationContentToLocalServer();)", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
            }
            catch (Exception exception)
            {
                // A failure to apply content is logged and swallowed, so installation continues;
                // if logging to operations itself fails, the nested handler falls back to writing
                // directly to SharePoint's trace log.
                try
                {
                    Diagnostics.LogToOperations(exception.Message, 5800, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                }
                catch (Exception ex)
                { 
                    // Uses a fixed "Service Applications" category built on the spot, so the
                    // fallback does not depend on this product's diagnostics set-up.
                    SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Service Applications", TraceSeverity.Unexpected, EventSeverity.ErrorCritical),TraceSeverity.Unexpected, ex.Message, new object[] { ex.StackTrace });
                }
            }
            finally
            {
                // called to make sure the diagnostics event source name is registered.
                Diagnostics.LogToOperations("FeatuteInstalled calling LogToOperations to register Event Log Source", 5800, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                
            }
        }

        /// <summary>
        /// Called when FeatureActivated.
        /// </summary>
        /// <param name="properties">The properties.</param>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // Sets up the shared diagnostics state before anything below runs.
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);

            // The farm service is reused if it already exists and is only created and persisted
            // when absent, so reactivating does not add a second one.
            ZenveraService service = SPFarm.Local.Services.GetValue<ZenveraService>();
            if (service == null)
            {
                service = new ZenveraService(SPFarm.Local);
                service.Update();
            }
            
            // Same find-or-create rule for the farm-level proxy.
            ZenveraServiceProxy serviceProxy = SPFarm.Local.ServiceProxies.GetValue<ZenveraServiceProxy>();
            if (serviceProxy == null)
            {
                serviceProxy = new ZenveraServiceProxy(SPFarm.Local);
                serviceProxy.Update(true);
            }

            // Unlike the service and proxy, the instance is created and saved on every activation
            // without first looking for an existing one on this server.
            ZenveraServiceInstance si = new ZenveraServiceInstance(SPServer.Local, service);
            // The instance is bound to the server running the activation and to the service found
            // or created above.
            si.Update(true);

            // Any job with this name is deleted first, so each activation replaces the job and its
            // schedule instead of adding a duplicate.
            this.DeleteJob(service, serviceConsts.documentEventsTimerJobName);
            DocumentEventsJob deJob = new DocumentEventsJob(serviceConsts.documentEventsTimerJobName, service);
            // Daily window from 00:00:00 to 01:00:00; SharePoint starts the job at some point
            // inside the window.
            SPDailySchedule ds = new SPDailySchedule();
            ds.BeginHour = 0;
            ds.BeginMinute = 0;
            ds.BeginSecond = 0;
            ds.EndHour = 1;
            ds.EndMinute = 0;
            ds.EndSecond = 0;
            deJob.Schedule = ds;
            deJob.Update();

            // Same delete-then-recreate pattern for the notifications job.
            this.DeleteJob(service, serviceConsts.notificationServiceTimerJobName);
            NotificationsServiceJob nJob = new NotificationsServiceJob(serviceConsts.notificationServiceTimerJobName, service);
            // Daily window from 02:00:00 to 03:00:00, after the document events window.
            SPDailySchedule nds = new SPDailySchedule();
            nds.BeginHour = 2;
            nds.BeginMinute = 0;
            nds.BeginSecond = 0;
            nds.EndHour = 3;
            nds.EndMinute = 0;
            nds.EndSecond = 0;
            nJob.Schedule = nds;
            nJob.Update();

            // Same delete-then-recreate pattern for the users, groups and audiences job.
            this.DeleteJob(service, serviceConsts.usersGroupsAndAudiencesTimerJob);
            UsersGroupsAndAudiencesJob uagJob = new UsersGroupsAndAudiencesJob(serviceConsts.usersGroupsAndAudiencesTimerJob, service);
            // This window begins in hour 1 and ends at 02:00:00, placing it between the document
            // events window and the notifications window.
            SPDailySchedule uagds = new SPDailySchedule();
            uagds.BeginHour = 1;
            uagds.EndMinute = 0;
            uagds.BeginSecond = 0;
            uagds.EndHour = 2;
            uagds.EndMinute = 0;
            uagds.EndSecond = 0;
            // Each job needs its own Update call to persist the schedule and register the job with
            // its service.
            uagJob.Schedule = uagds;
            uagJob.Update();

            // Logged only if every step above succeeds; an exception earlier ends activation
            // without this trace.
            Diagnostics.TraceToDeveloper("Feature activated.", 2000, TraceSeverity.Medium, ref rauLogger, traceDetails);
            
        }

        /// <summary>
        /// Called when FeatureDeactivating.
        /// </summary>
        /// <param name="properties">The properties.</param>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            //Get existing service proxy
            ZenveraServiceProxy serviceProxy = SPFarm.Local.ServiceProxies.GetValue<ZenveraServiceProxy>();

            //If it exists, kill it.
            if (serviceProxy != null)
            {
                // Removes the proxy from the farm's collection by its Id.
                SPFarm.Local.ServiceProxies.Remove(serviceProxy.Id);
            }
            //Get existing service instance
            ZenveraServiceInstance si = SPServer.Local.ServiceInstances.GetValue<ZenveraServiceInstance>();

            //If it exists, kill it.
            if (si != null)
            {
                // Only the instance on the server running the deactivation is removed; instances
                // on other servers are not touched here.
                SPServer.Local.ServiceInstances.Remove(si.Id);
            }
            // The service is looked up after the proxy and local instance are removed, and is
            // deleted last of all.
            ZenveraService service = SPFarm.Local.Services.GetValue<ZenveraService>();

            if (service != null)
            {
                // The three jobs are deleted before the service because they are found through the
                // service's JobDefinitions collection.
                DeleteJob(service, serviceConsts.documentEventsTimerJobName);
                DeleteJob(service, serviceConsts.notificationServiceTimerJobName);
                DeleteJob(service, serviceConsts.usersGroupsAndAudiencesTimerJob);

                service.Delete();
            }
        }

        /// <summary>
        /// Uninstalling the feature removes its diagnostics categories and empty areas from the configuration
        /// </summary>
        /// <param name="properties"></param>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            // Initialises diagnostics even though this method makes no logging calls.
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);

            // Loads the saved configuration so that only this feature's categories can be taken
            // out of it.
            DiagnosticsAreaCollection savedAreas = new DiagnosticsAreaCollection(configMgr);
            // remove the diagnostics categories registered by this feature
            foreach (DiagnosticsArea area in this.MyAreas)
            {
                // does this area exist in the configMgr?
                DiagnosticsArea foundArea = savedAreas[area.Name];
                // Areas not present in the saved configuration are skipped.
                if (foundArea != null)
                {
                    foreach (DiagnosticsCategory category in area.DiagnosticsCategories)
                    {
                        DiagnosticsCategory foundCategory = foundArea.DiagnosticsCategories[category.Name];
                        // Categories are matched by name; any other categories saved in the same
                        // area are left in place.
                        if (foundCategory != null)
                        {
                            foundArea.DiagnosticsCategories.Remove(foundCategory);
                        }
                    }
                    // An area is removed only once no categories remain, so an area still holding
                    // other categories survives.
                    if (foundArea.DiagnosticsCategories.Count == 0)
                    {
                        savedAreas.Remove(foundArea);
                    }
                }

            }

            // Persists the removals; until this call they exist only in memory.
            savedAreas.SaveConfiguration();

        }

        /// <summary>
        /// DeleteJob
        /// </summary>
        /// <param name="rauService"> ZenveraService that contains the job definitions</param>
        /// <param name="jobName"> Name of the job </param>
        private void DeleteJob(SPService rauService, string jobName)
        {
            // helper function
            foreach (SPJobDefinition job in rauService.JobDefinitions)
            {
                // Names are compared by exact, case-sensitive string equality.
                if (job.Name == jobName)
                {
                    job.Delete();
                    // Only the first job with a matching name is deleted, and enumeration stops
                    // right after the deletion.
                    break;
                }
            }
        }
    }
}
