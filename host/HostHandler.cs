// The example host: the one plain handler (/_host.axd?action=...) for what SharePoint's own UI,
// stsadm and timer service would do: install/activate features, list the farm. See the README.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Security.Principal;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Zenvera.Service;
using Zenvera.Service.Administration;
using Zenvera.Service.Helpers;

namespace Zenvera.Host
{
    /// <summary>
    /// Runs one host action per request and answers in plain text.
    /// </summary>
    public class HostHandler : IHttpHandler
    {
        /// <summary>
        /// Action names match case-insensitively, so "RunJob" and "runjob" reach the same entry.
        /// Each lambda reads its own query-string parameters, and a missing parameter arrives as
        /// null. Flags such as versioning, deletedata, required and defaults are true only for the
        /// exact text "true". int.Parse in "newlist" throws on a missing or non-numeric template,
        /// and ProcessRequest reports that as a 500.
        /// </summary>
        private static readonly Dictionary<string, Func<HttpRequest, string>> Actions = new Dictionary<string, Func<HttpRequest, string>>(StringComparer.OrdinalIgnoreCase)
        {
            { "farm", r => HostActions.ListFarm() },
            { "installfeature", r => HostActions.InstallFeature(r.QueryString["name"]) },
            { "uninstallfeature", r => HostActions.UninstallFeature(r.QueryString["name"]) },
            { "activatefeature", r => HostActions.ActivateFeature(r.QueryString["name"], r.QueryString["url"]) },
            { "deactivatefeature", r => HostActions.DeactivateFeature(r.QueryString["name"], r.QueryString["url"]) },
            { "createapp", r => HostActions.CreateApplication(r.QueryString["name"], r.QueryString["database"]) },
            { "createappadmin", r => HostActions.CreateApplicationThroughServiceAdministration(r.QueryString["name"]) },
            { "provisionapp", r => HostActions.ProvisionApplication(r.QueryString["name"]) },
            { "unprovisionapp", r => HostActions.UnprovisionApplication(r.QueryString["name"], r.QueryString["deletedata"] == "true") },
            { "deleteapp", r => HostActions.DeleteApplication(r.QueryString["name"]) },
            { "apppoolaccount", r => HostActions.ChangeApplicationPoolAccount(r.QueryString["name"], r.QueryString["account"]) },
            { "location", r => HostActions.StoreAndReadLocation(r.QueryString["name"], r.QueryString["url"]) },
            { "client", r => HostActions.CallClient(r.QueryString["op"], r.QueryString.GetValues("arg") ?? new string[0]) },
            { "appproperty", r => HostActions.SetApplicationProperty(r.QueryString["name"], r.QueryString["key"], r.QueryString["value"]) },
            { "runjob", r => HostActions.RunJob(r.QueryString["name"]) },
            { "newlist", r => ListActions.NewList(r.QueryString["url"], r.QueryString["title"], r.QueryString["listurl"], r.QueryString["featureid"], int.Parse(r.QueryString["template"]), r.QueryString["versioning"] == "true") },
            { "groups", r => ListActions.Groups(r.QueryString["url"]) },
            { "folderproperty", r => ListActions.FolderProperty(r.QueryString["list"], r.QueryString["name"], r.QueryString["value"]) },
            { "additem", r => ListActions.AddItem(r.QueryString["list"], r.QueryString["contenttype"], r.QueryString) },
            { "updateitem", r => ListActions.UpdateItem(r.QueryString["list"], r.QueryString["id"], r.QueryString) },
            { "deleteitem", r => ListActions.DeleteItem(r.QueryString["list"], r.QueryString["id"]) },
            { "upload", r => ListActions.Upload(r.QueryString["list"], r.QueryString["name"], r.QueryString["content"]) },
            { "checkout", r => ListActions.FileAction(r.QueryString["list"], r.QueryString["id"], "checkout", null) },
            { "checkin", r => ListActions.FileAction(r.QueryString["list"], r.QueryString["id"], "checkin", r.QueryString["type"]) },
            { "undocheckout", r => ListActions.FileAction(r.QueryString["list"], r.QueryString["id"], "undocheckout", null) },
            { "publish", r => ListActions.FileAction(r.QueryString["list"], r.QueryString["id"], "publish", null) },
            { "approve", r => ListActions.FileAction(r.QueryString["list"], r.QueryString["id"], "approve", null) },
            { "items", r => ListActions.ShowItems(r.QueryString["list"]) },
            { "addquestion", r => ListActions.AddQuestion(r.QueryString["list"], r.QueryString["question"], r.QueryString["type"], r.QueryString["required"] == "true") },
            { "enablelibrary", r => ListActions.EnableLibrary(r.QueryString["list"], r.QueryString["defaults"] == "true") }
        };

        public bool IsReusable
        {
            // One instance may serve many requests. It keeps no per-request state, only the
            // static, read-only action table.
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain; charset=utf-8";
            // The indexer searches the query string, the form, the cookies and the server
            // variables. A request that names no action gets the farm listing.
            string action = context.Request["action"] ?? "farm";
            Func<HttpRequest, string> run;
            // "user" is not in the table. It only stores the URL-encoded login in the cookie that
            // later requests carry; this request itself still runs as before. A missing login
            // stores an empty value.
            if (action == "user")
            {
                context.Response.Cookies.Add(new HttpCookie("StandInUser", HttpUtility.UrlEncode(context.Request["login"] ?? string.Empty)));
                context.Response.Write("Requests now run as " + context.Request["login"] + "\n");
                return;
            }
            // An unknown name returns 404 with the list of valid names. "user" is written first by
            // hand because it is not a key of the table.
            if (!Actions.TryGetValue(action, out run))
            {
                context.Response.StatusCode = 404;
                context.Response.Write("Unknown action " + action + ". Actions: user, " + string.Join(", ", Actions.Keys) + "\n");
                return;
            }
            // Any exception from an action becomes a 500 whose body is the full exception text,
            // including errors raised while the lambdas parse their parameters.
            try
            {
                string result = run(context.Request);
                // A page's long operation may have ended the response with its own script.
                context.Response.SuppressContent = false;
                context.Response.Write(result);
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 500;
                context.Response.Write("ERROR " + e + "\n");
            }
        }
    }

    /// <summary>
    /// The host's actions; the tests call them as the handler does.
    /// </summary>
    public static class HostActions
    {
        private static SPFeatureDefinition Definition(string name)
        {
            // Looks the definition up by name and turns a null result into an SPException that
            // names the feature. Uninstall, activate and deactivate all go through here, so an
            // unknown name fails before anything changes.
            SPFeatureDefinition definition = SPFarm.Local.FeatureDefinitions[name];
            if (definition == null)
            {
                throw new SPException("The feature " + name + " is not installed.");
            }
            return definition;
        }

        /// <summary>
        /// The features collection of the scope the feature activates at: the farm, or the web
        /// application, site collection or web at the URL.
        /// </summary>
        private static SPFeatureCollection FeaturesFor(SPFeatureDefinition definition, string url)
        {
            switch (definition.Scope)
            {
                case SPFeatureScope.Farm:
                    return SPWebService.ContentService.Features;
                case SPFeatureScope.WebApplication:
                    // FindByUrl finds the site collection that contains url, and the method then
                    // steps up to its web application.
                    return SPSite.FindByUrl(url).WebApplication.Features;
                case SPFeatureScope.Site:
                    return new SPSite(url).Features;
                default:
                    SPSite site = new SPSite(url);
                    return site.WebForPath(new Uri(url).AbsolutePath).Features;
            }
        }

        public static string InstallFeature(string name)
        {
            // name is taken as the feature's folder, so "MyFeature" installs
            // "MyFeature/feature.xml". Guid.Empty is passed as the solution id, and force is
            // false.
            SPFeatureDefinition definition = SPFarm.Local.FeatureDefinitions.Add(name + "/feature.xml", Guid.Empty, false);
            return string.Format("Installed feature {0} ({1}, scope {2}).\n", definition.DisplayName, definition.Id, definition.Scope);
        }

        public static string UninstallFeature(string name)
        {
            SPFeatureDefinition definition = Definition(name);
            // The definition is removed by the Id read from it, with force false.
            SPFarm.Local.FeatureDefinitions.Remove(definition.Id, false);
            return string.Format("Uninstalled feature {0} ({1}).\n", definition.DisplayName, definition.Id);
        }

        public static string ActivateFeature(string name, string url)
        {
            SPFeatureDefinition definition = Definition(name);
            FeaturesFor(definition, url).Add(definition.Id);
            // The message says "the farm" when no url was given, which only fits a Farm-scoped
            // feature.
            return string.Format("Activated feature {0} at {1}.\n", definition.DisplayName, url ?? "the farm");
        }

        public static string DeactivateFeature(string name, string url)
        {
            SPFeatureDefinition definition = Definition(name);
            FeaturesFor(definition, url).Remove(definition.Id);
            return string.Format("Deactivated feature {0} at {1}.\n", definition.DisplayName, url ?? "the farm");
        }

        private static ZenveraServiceApplication Application(string name)
        {
            // GetValue returns null when the service is not registered. A missing service and a
            // missing application of that name both end in the same SPException.
            ZenveraService service = SPFarm.Local.Services.GetValue<ZenveraService>();
            ZenveraServiceApplication application = service == null ? null : service.Applications.GetValue<ZenveraServiceApplication>(name);
            if (application == null)
            {
                throw new SPException("There is no Zenvera service application named " + name + ".");
            }
            return application;
        }

        private static void SetControl(Page page, string field, Control control)
        {
            // Writes a non-public instance field declared on the page's runtime type. A name that
            // does not match gives a null FieldInfo and a NullReferenceException here.
            page.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(page, control);
        }

        /// <summary>
        /// Creates a service application as Central Administration's Create page does when its OK
        /// button is pressed: the page's own code, with its form filled in (name, database name,
        /// a new application pool, in the default proxy group).
        /// </summary>
        public static string CreateApplication(string name, string database)
        {
            CreateApplicationPage page = new CreateApplicationPage();
            SetControl(page, "textBoxServiceName", new TextBox { Text = name });
            // With no database parameter the database is named after the application:
            // action=createapp&name=Docs creates database Docs.
            SetControl(page, "DatabaseName", new InputFormTextBox { Text = string.IsNullOrEmpty(database) ? name : database });
            SetControl(page, "checkBoxIncludeInDefaultProxy", new CheckBox { Checked = true });
            SetControl(page, "applicationPoolSection", new IisWebServiceApplicationPoolSection());
            // Calls the page's non-public CreateApplication method with the four fields just set.
            // An exception thrown inside it arrives wrapped in TargetInvocationException, and the
            // handler reports it as a 500.
            typeof(CreateApplicationPage).GetMethod("CreateApplication", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(page, null);
            // The application is read back by its trimmed name. If nothing was created under that
            // name, Application throws.
            ZenveraServiceApplication application = Application(name.Trim());
            return string.Format("\nCreated service application {0} ({1}) with database {2}.\n", application.Name, application.Id, application.Database.Name);
        }

        /// <summary>
        /// Creates a service application and its proxy through the service's
        /// IServiceAdministration, as SharePoint's farm configuration does.
        /// </summary>
        public static string CreateApplicationThroughServiceAdministration(string name)
        {
            // The steps run in a fixed order. The application is provisioned before its proxy is
            // created. The proxy is saved with Update(true) before it is provisioned and added to
            // the default proxy group, and the group's own Update saves that membership.
            ZenveraService service = ZenveraService.GetOrCreateService();
            SPIisWebServiceApplicationPool pool = new IisWebServiceApplicationPoolSection().GetOrCreateApplicationPool();
            SPServiceProvisioningContext context = new SPServiceProvisioningContext(pool);
            IServiceAdministration administration = service;
            // Only the first application type the service reports is used. The same Type is later
            // passed to GetApplicationTypeDescription for the message.
            Type type = administration.GetApplicationTypes()[0];
            SPServiceApplication application = administration.CreateApplication(name, type, context);
            application.Provision();
            SPServiceApplicationProxy proxy = administration.CreateProxy(name, application, context);
            proxy.Update(true);
            proxy.Provision();
            SPServiceApplicationProxyGroup.Default.Add(proxy);
            SPServiceApplicationProxyGroup.Default.Update();
            SPPersistedTypeDescription description = administration.GetApplicationTypeDescription(type);
            // The proxy-side name comes from the farm's ZenveraServiceProxy through its
            // IServiceProxyAdministration, again using its first proxy type.
            IServiceProxyAdministration proxyAdministration = SPFarm.Local.ServiceProxies.GetValue<ZenveraServiceProxy>();
            SPPersistedTypeDescription proxyDescription = proxyAdministration.GetProxyTypeDescription(proxyAdministration.GetProxyTypes()[0]);
            return string.Format("Created {0} {1} ({2}) and {3} {4}.\n", description.Name, application.Name, description.Description, proxyDescription.Name, proxy.Name);
        }

        public static string ProvisionApplication(string name)
        {
            ZenveraServiceApplication application = Application(name);
            application.Provision();
            // Status is read after Provision, so the text shows the state that Provision left.
            return string.Format("Provisioned {0}: {1}.\n", name, application.Status);
        }

        public static string UnprovisionApplication(string name, bool deleteData)
        {
            ZenveraServiceApplication application = Application(name);
            // deleteData comes from deletedata=true in the query string and also changes the
            // wording of the message.
            application.Unprovision(deleteData);
            return string.Format("Unprovisioned {0}{1}: {2}.\n", name, deleteData ? " and dropped its database" : string.Empty, application.Status);
        }

        /// <summary>
        /// Deletes the application as Central Administration does: unprovisioned first (its data
        /// kept), so it leaves the names the timer jobs go through.
        /// </summary>
        public static string DeleteApplication(string name)
        {
            ZenveraServiceApplication application = Application(name);
            // The application is unprovisioned with false, keeping its database, and only then
            // deleted.
            application.Unprovision(false);
            application.Delete();
            return string.Format("Deleted {0}.\n", name);
        }

        /// <summary>
        /// Runs the application's pool under another account, as changing the pool's identity in
        /// Central Administration does; the application is told and grants the account access.
        /// </summary>
        public static string ChangeApplicationPoolAccount(string name, string account)
        {
            ZenveraServiceApplication application = Application(name);
            // The account is resolved to an SPUser on the root web of the first site collection of
            // the first Central Administration application, only to get its SID. First() and [0]
            // throw when no such application or site collection exists.
            SPUser user = SPWebService.AdministrationService.WebApplications.First().SiteCollections[0].RootWeb.EnsureUser(account);
            // The pool's identity is changed by SID, built from the user's Sid string.
            application.ApplicationPool.ChangeProcessAccount(new SecurityIdentifier(user.Sid));
            return string.Format("The pool of {0} runs as {1} ({2}).\n", name, user.LoginName, user.Sid);
        }

        /// <summary>
        /// Sets (or, with no value, removes) a property of the service application, as the
        /// Management Shell does.
        /// </summary>
        public static string SetApplicationProperty(string name, string key, string value)
        {
            ZenveraServiceApplication application = Application(name);
            // The key is always removed first, so an empty or missing value leaves it absent,
            // while value=x ends as x. Update saves the result either way.
            application.Properties.Remove(key);
            if (!string.IsNullOrEmpty(value))
            {
                application.Properties[key] = value;
            }
            application.Update();
            return string.Format("{0}: {1} = {2}\n", name, key, value);
        }

        /// <summary>
        /// Stores the location of the list at the URL in the application's database and reads it
        /// back by its id, as the jobs do.
        /// </summary>
        public static string StoreAndReadLocation(string name, string url)
        {
            // The service class is built directly on the application, so the id and the read go to
            // its database without going through the endpoint.
            ZenveraForSharePointWCFService service = new ZenveraForSharePointWCFService(Application(name));
            SPSite site = new SPSite(url);
            // url must address the list itself, for example its AllItems.aspx page. WebForPath
            // finds the web on that path, and GetList resolves the list from the full URL.
            Location location = new Location(site.WebForPath(new Uri(url).AbsolutePath).GetList(url));
            // GetLocationId returns the id as a string. It is parsed back into a Guid to read the
            // stored location, and the read values are printed so they can be compared with the
            // list.
            string id = service.GetLocationId(location);
            Location read = DatabaseHelpers.GetLocation(new Guid(id), service, ref HostActions.logger);
            return string.Format("Location {0}: farm {1} {2}, site {3} {4}, web {5} {6}, list {7} {8}\n", id, read.FarmId, read.FarmTitle, read.SiteId, read.SiteTitle,
                read.WebId, read.WebTitle, read.ListId, read.ListTitle);
        }

        private static RAULogger logger;

        /// <summary>
        /// Calls an operation of the service application's endpoint through its client, as the
        /// product's pages and receivers do; each arg is converted to the parameter's type, a
        /// Location from the URL of a list (or of an item, with ?ID=).
        /// </summary>
        public static string CallClient(string operation, string[] args)
        {
            // operation must name a public method of the client exactly, case included. Its
            // parameters drive how the args are converted.
            MethodInfo method = typeof(ZenveraForSharePointServiceClient).GetMethod(operation);
            ParameterInfo[] parameters = method.GetParameters();
            object[] values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                // args are matched to parameters by position. A parameter with no arg gets its
                // default value, or null when it has none; args beyond the last parameter are
                // ignored.
                string arg = i < args.Length ? args[i] : null;
                if (arg == null)
                {
                    values[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue : null;
                }
                else if (type == typeof(Location))
                {
                    Uri uri = new Uri(arg);
                    SPList list = SPSite.FindByUrl(arg).WebForPath(uri.AbsolutePath).GetList(uri.AbsolutePath);
                    string id = HttpUtility.ParseQueryString(uri.Query)["ID"];
                    values[i] = id == null ? new Location(list) : new Location(list.GetItemById(int.Parse(id)));
                }
                else
                {
                    // Guid is handled separately because Convert.ChangeType does not convert to
                    // Guid. Other values use the invariant culture, so "1.5" parses the same on
                    // every server.
                    values[i] = type == typeof(Guid) ? new Guid(arg) : Convert.ChangeType(arg, type, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            object result;
            try
            {
                // Each call makes a new client and invokes the method on it.
                result = method.Invoke(new ZenveraForSharePointServiceClient(), values);
            }
            catch (TargetInvocationException e)
            {
                // A ServiceFault from the service is returned as ordinary text naming the
                // exception type and message. Any other inner exception is rethrown unwrapped, and
                // the handler turns it into a 500.
                System.ServiceModel.FaultException<ServiceFault> fault = e.InnerException as System.ServiceModel.FaultException<ServiceFault>;
                if (fault != null)
                {
                    return string.Format("{0} failed: {1}: {2}\n", operation, fault.Detail.ExceptionType, fault.Detail.ExceptionMessage);
                }
                throw e.InnerException;
            }
            // The result is formatted by its type: a string array is joined inside brackets, a
            // Location shows its id and titles, and null prints as "nothing".
            string[] many = result as string[];
            Location location = result as Location;
            return operation + " returned " + (many != null ? "[" + string.Join(", ", many) + "]"
                : location != null ? string.Format("location {0} {1} / {2} / {3} / {4}", location.ListId, location.FarmTitle, location.SiteTitle, location.WebTitle, location.ListTitle)
                : result == null ? "nothing" : result.ToString()) + "\n";
        }

        /// <summary>
        /// The farm's servers and service instances, services with their jobs and applications,
        /// service proxies with their application proxies, and features.
        /// </summary>
        /// <summary>
        /// Runs a service's timer job now, as Central Administration's "Run Now" has the timer
        /// service do (only where an instance of its service is online).
        /// </summary>
        public static string RunJob(string name)
        {
            // Searches the job definitions of every service in the farm, matching either the
            // internal Name or the display Title. When several match, the first one found wins.
            SPJobDefinition job = SPFarm.Local.Services.SelectMany(s => s.JobDefinitions).FirstOrDefault(j => j.Name == name || j.Title == name);
            if (job == null)
            {
                throw new SPException("No timer job is named " + name + ".");
            }
            // LastRunTime and Progress are read after RunNow returns true. When it returns false,
            // only the job's name is reported.
            return job.RunNow()
                ? string.Format("Ran {0} at {1}, progress {2}%.\n", job.Name, job.LastRunTime, job.Progress)
                : string.Format("{0} did not run: no instance of its service is online on this server.\n", job.Name);
        }

        /// <summary>
        /// Only reads the farm: servers with their service instances, then services, proxies and
        /// installed features, each indented one level below its parent.
        /// </summary>
        public static string ListFarm()
        {
            SPFarm farm = SPFarm.Local;
            StringBuilder text = new StringBuilder();
            text.AppendFormat("Farm {0} ({1})\n", farm.Name, farm.Id);
            text.Append("Servers:\n");
            foreach (SPServer server in farm.Servers)
            {
                text.AppendFormat("  {0} ({1})\n", server.Name, server.Role);
                foreach (SPServiceInstance instance in server.ServiceInstances)
                {
                    text.AppendFormat("    instance {0} [{1}] {2}\n", instance.TypeName, instance.GetType().FullName, instance.Status);
                }
            }
            text.Append("Services:\n");
            foreach (SPService service in farm.Services)
            {
                text.AppendFormat("  {0} [{1}] {2}\n", service.TypeName, service.GetType().FullName, service.Status);
                foreach (SPJobDefinition job in service.JobDefinitions)
                {
                    text.AppendFormat("    job {0} [{1}] {2}\n", job.Name, job.GetType().FullName, job.Schedule);
                }
                foreach (SPServiceApplication application in service.Applications)
                {
                    text.AppendFormat("    application {0} [{1}] {2} {3}\n", application.Name, application.GetType().FullName, application.Status, application.Id);
                    ZenveraServiceApplication zenvera = application as ZenveraServiceApplication;
                    if (zenvera != null)
                    {
                        // A Zenvera application with no database prints "(none)" and an empty
                        // status instead of failing.
                        text.AppendFormat("      database {0} {1}, endpoint {2}\n      manage {3}\n      properties {4}\n", zenvera.Database == null ? "(none)" : zenvera.Database.Name,
                            zenvera.Database == null ? string.Empty : zenvera.Database.Status.ToString(), zenvera.Uri, zenvera.ManageLink.Url, zenvera.PropertiesLink.Url);
                    }
                }
                // The child holding the instance names is looked up by its fixed name, and the
                // line is skipped when a service has no such child.
                ServiceApplicationInstanceNames names = service.GetChild<ServiceApplicationInstanceNames>(ServiceApplicationInstanceNames.Name);
                if (names != null)
                {
                    text.AppendFormat("    instance names (the timer jobs' applications): {0}\n", string.Join(", ", names.InstanceNames));
                }
            }
            text.Append("Service proxies:\n");
            foreach (SPServiceProxy proxy in farm.ServiceProxies)
            {
                text.AppendFormat("  {0} [{1}] {2}\n", proxy.TypeName, proxy.GetType().FullName, proxy.Status);
                foreach (SPServiceApplicationProxy applicationProxy in proxy.ApplicationProxies)
                {
                    // Marks each application proxy that belongs to the default proxy group, the
                    // group CreateApplicationThroughServiceAdministration adds its proxy to.
                    text.AppendFormat("    application proxy {0} [{1}] {2}{3}\n", applicationProxy.Name, applicationProxy.GetType().FullName, applicationProxy.Status,
                        SPServiceApplicationProxyGroup.Default.Proxies.Contains(applicationProxy) ? " (default proxy group)" : string.Empty);
                }
            }
            text.Append("Features installed:\n");
            foreach (SPFeatureDefinition definition in farm.FeatureDefinitions)
            {
                text.AppendFormat("  {0} {1} ({2}){3}\n", definition.DisplayName, definition.Id, definition.Scope,
                    SPWebService.ContentService.Features[definition.Id] != null ? " active on the farm" : string.Empty);
            }
            return text.ToString();
        }
    }
}
