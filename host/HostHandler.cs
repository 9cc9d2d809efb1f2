// The example host: the one plain handler (/_host.axd?action=...) for what SharePoint's own UI,
// stsadm and timer service would do: install/activate features, list the farm. See the README.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Zenvera.Host
{
    /// <summary>
    /// Runs one host action per request and answers in plain text.
    /// </summary>
    public class HostHandler : IHttpHandler
    {
        private static readonly Dictionary<string, Func<HttpRequest, string>> Actions = new Dictionary<string, Func<HttpRequest, string>>(StringComparer.OrdinalIgnoreCase)
        {
            { "farm", r => HostActions.ListFarm() },
            { "installfeature", r => HostActions.InstallFeature(r.QueryString["name"]) },
            { "uninstallfeature", r => HostActions.UninstallFeature(r.QueryString["name"]) },
            { "activatefeature", r => HostActions.ActivateFeature(r.QueryString["name"], r.QueryString["url"]) },
            { "deactivatefeature", r => HostActions.DeactivateFeature(r.QueryString["name"], r.QueryString["url"]) }
        };

        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain; charset=utf-8";
            string action = context.Request["action"] ?? "farm";
            Func<HttpRequest, string> run;
            if (action == "user")
            {
                context.Response.Cookies.Add(new HttpCookie("StandInUser", HttpUtility.UrlEncode(context.Request["login"] ?? string.Empty)));
                context.Response.Write("Requests now run as " + context.Request["login"] + "\n");
                return;
            }
            if (!Actions.TryGetValue(action, out run))
            {
                context.Response.StatusCode = 404;
                context.Response.Write("Unknown action " + action + ". Actions: user, " + string.Join(", ", Actions.Keys) + "\n");
                return;
            }
            try
            {
                context.Response.Write(run(context.Request));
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
            SPFeatureDefinition definition = SPFarm.Local.FeatureDefinitions.Add(name + "/feature.xml", Guid.Empty, false);
            return string.Format("Installed feature {0} ({1}, scope {2}).\n", definition.DisplayName, definition.Id, definition.Scope);
        }

        public static string UninstallFeature(string name)
        {
            SPFeatureDefinition definition = Definition(name);
            SPFarm.Local.FeatureDefinitions.Remove(definition.Id, false);
            return string.Format("Uninstalled feature {0} ({1}).\n", definition.DisplayName, definition.Id);
        }

        public static string ActivateFeature(string name, string url)
        {
            SPFeatureDefinition definition = Definition(name);
            FeaturesFor(definition, url).Add(definition.Id);
            return string.Format("Activated feature {0} at {1}.\n", definition.DisplayName, url ?? "the farm");
        }

        public static string DeactivateFeature(string name, string url)
        {
            SPFeatureDefinition definition = Definition(name);
            FeaturesFor(definition, url).Remove(definition.Id);
            return string.Format("Deactivated feature {0} at {1}.\n", definition.DisplayName, url ?? "the farm");
        }

        /// <summary>
        /// The farm's servers and service instances, services with their jobs and applications,
        /// service proxies with their application proxies, and features.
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
                }
            }
            text.Append("Service proxies:\n");
            foreach (SPServiceProxy proxy in farm.ServiceProxies)
            {
                text.AppendFormat("  {0} [{1}] {2}\n", proxy.TypeName, proxy.GetType().FullName, proxy.Status);
                foreach (SPServiceApplicationProxy applicationProxy in proxy.ApplicationProxies)
                {
                    text.AppendFormat("    application proxy {0} [{1}] {2}\n", applicationProxy.Name, applicationProxy.GetType().FullName, applicationProxy.Status);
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
