// The example host: the ASP.NET application that does SharePoint's part. At start it builds the
// stand-in farm from the farm file; for every request it sets the user and SPContext from the URL
// and maps the virtual folders SharePoint serves under every web. See the README.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Web.Hosting;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Zenvera.Host
{
    /// <summary>
    /// Starts the farm when the application starts.
    /// </summary>
    public class Global : HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            string root = HostingEnvironment.ApplicationPhysicalPath;
            foreach (string name in new[] { "ZENVERA_HIVE", "ZENVERA_FARM_FILE", "ZENVERA_LOG_FILE" })
            {
                string value = Environment.GetEnvironmentVariable(name);
                if (string.IsNullOrEmpty(value))
                {
                    value = WebConfigurationManager.AppSettings[name];
                    if (!string.IsNullOrEmpty(value))
                    {
                        Environment.SetEnvironmentVariable(name, Path.GetFullPath(Path.Combine(root, value)));
                    }
                }
            }
            FarmFile.Load(Environment.GetEnvironmentVariable("ZENVERA_FARM_FILE"));
        }
    }

    /// <summary>
    /// Sets each request's user (cookie StandInUser, else the farm file's default user) and its
    /// SPContext: the web application of the address, the site collection and web of the path, the
    /// list of ?List= or of the path, the item of ?ID=.
    /// </summary>
    public class StandInModule : IHttpModule
    {
        /// <summary>
        /// The folders SharePoint serves beneath every web.
        /// </summary>
        private static readonly string[] VirtualFolders = { "/_layouts/", "/_admin/", "/_controltemplates/", "/_vti_bin/" };

        public void Init(HttpApplication application)
        {
            application.BeginRequest += (sender, e) => this.BeginRequest(((HttpApplication)sender).Context);
            application.EndRequest += (sender, e) => EndRequest(((HttpApplication)sender).Context);
        }

        private void BeginRequest(HttpContext context)
        {
            // Mono names no charset unless one is set; pages are UTF-8.
            context.Response.Charset = "utf-8";
            HttpCookie user = context.Request.Cookies["StandInUser"];
            context.Items[StandIn.UserItem] = user != null && user.Value.Length > 0 ? HttpUtility.UrlDecode(user.Value) : FarmFile.DefaultUser;

            Uri url = context.Request.Url;
            if (RewriteServiceEndpoint(context))
            {
                return;
            }
            SPWebApplication app = SPFarm.Local.All<SPWebApplication>().FirstOrDefault(a => a.Url != null && a.Url.Port == url.Port);
            string path = context.Request.Path;
            if (app != null)
            {
                SPSite site = app.SiteCollections.Where(s => SPSite.IsUnder(path, s.ServerRelativeUrl)).OrderByDescending(s => s.ServerRelativeUrl.Length).FirstOrDefault();
                if (site != null)
                {
                    SPWeb web = site.WebForPath(path);
                    SPList list = null;
                    Guid listId;
                    string listParameter = context.Request.QueryString["List"] ?? context.Request.QueryString["list"];
                    if (listParameter != null && Guid.TryParse(listParameter, out listId))
                    {
                        list = web.lists.FirstOrDefault(l => l.ID == listId);
                    }
                    list = list ?? web.lists.FirstOrDefault(l => SPSite.IsUnder(path, l.RootFolder.ServerRelativeUrl));
                    int itemId;
                    int.TryParse(context.Request.QueryString["ID"], out itemId);
                    context.Items[SPContext.ContextItem] = new SPContext(web, list, itemId);
                    if (ServeGhostedFile(context, web, path) || ServeListForm(context, list, path))
                    {
                        return;
                    }
                }
            }
            string filePath = path;
            foreach (string folder in VirtualFolders)
            {
                int at = path.IndexOf(folder, StringComparison.OrdinalIgnoreCase);
                if (at > 0)
                {
                    filePath = path.Substring(at);
                    break;
                }
            }
            int svc = filePath.IndexOf(".svc", StringComparison.OrdinalIgnoreCase);
            if (svc > 0)
            {
                string query = context.Request.QueryString.ToString();
                // The path after .svc stays the request's path info (Mono repeats it when it is given again).
                context.RewritePath(filePath.Substring(0, svc + 4), string.Empty, (query.Length > 0 ? query + "&" : string.Empty) + RegisterForService(context), false);
            }
            else if (filePath != path)
            {
                context.RewritePath(filePath, null, context.Request.QueryString.ToString(), false);
            }
        }

        /// <summary>
        /// A list's NewForm.aspx, EditForm.aspx and DispForm.aspx (a library's under Forms/) are served by the host's ListForm.aspx.
        /// </summary>
        private static bool ServeListForm(HttpContext context, SPList list, string path)
        {
            string[] forms = { "NewForm.aspx", "EditForm.aspx", "DispForm.aspx" };
            string form = forms.FirstOrDefault(f => list != null && (string.Equals(path, list.RootFolder.ServerRelativeUrl.TrimEnd('/') + "/" + f, StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, list.RootFolder.ServerRelativeUrl.TrimEnd('/') + "/Forms/" + f, StringComparison.OrdinalIgnoreCase)));
            if (form == null)
            {
                return false;
            }
            string query = context.Request.QueryString.ToString();
            context.RewritePath("/ListForm.aspx", null, (query.Length > 0 ? query + "&" : string.Empty) + "Mode=" + form.Substring(0, form.Length - 9).Replace("Disp", "Display"), false);
            return true;
        }

        /// <summary>
        /// A page a feature's module put in a web (and that is not a file of the host) is served
        /// from the feature's own copy, under /_features/, as SharePoint serves ghosted pages.
        /// </summary>
        private static bool ServeGhostedFile(HttpContext context, SPWeb web, string path)
        {
            if (HostingEnvironment.VirtualPathProvider.FileExists(path))
            {
                return false;
            }
            SPFileData file = SPFile.FindData(web, path);
            string features = StandIn.HivePath("TEMPLATE/FEATURES");
            if (file == null || file.SetupPath == null || !file.SetupPath.StartsWith(features, StringComparison.Ordinal))
            {
                return false;
            }
            context.RewritePath("/_features" + file.SetupPath.Substring(features.Length), null, context.Request.QueryString.ToString(), false);
            return true;
        }

        /// <summary>
        /// Mono runs WCF operations without the request's HttpContext: the request's items go to
        /// the service under a token in the query, where SPContext.Current finds them.
        /// </summary>
        private static string RegisterForService(HttpContext context)
        {
            string token = Guid.NewGuid().ToString("N");
            StandIn.PendingRequests[token] = context.Items;
            context.Items[ServiceTokenItem] = token;
            return StandIn.RequestToken + "=" + token;
        }

        private const string ServiceTokenItem = "StandIn.ServiceToken";

        /// <summary>
        /// Mono's WCF answers one request of a service host at a time, and an operation of the
        /// service application's endpoint may call the endpoint again (its trace mail asks the
        /// application's settings), so each request goes to a service host that is not busy: the
        /// same files under one of several folders, WebServices/0 to WebServices/7.
        /// </summary>
        private static readonly bool[] busyServiceHosts = new bool[8];

        private const string ServiceHostItem = "StandIn.ServiceHost";

        /// <summary>
        /// Serves a service application's endpoint, /{application id}/{file}.svc, from the
        /// application's install folder under WebServices; the application's id goes along in
        /// the query, where the service finds it.
        /// </summary>
        private static bool RewriteServiceEndpoint(HttpContext context)
        {
            string[] segments = context.Request.Path.Trim('/').Split('/');
            Guid id;
            if (segments.Length < 2 || segments[0].Length != 32 || !Guid.TryParseExact(segments[0], "N", out id))
            {
                return false;
            }
            SPIisWebServiceApplication application = SPFarm.Local.GetObject(id) as SPIisWebServiceApplication;
            if (application == null)
            {
                return false;
            }
            int slot;
            lock (busyServiceHosts)
            {
                slot = Math.Max(0, Array.IndexOf(busyServiceHosts, false));
                busyServiceHosts[slot] = true;
            }
            context.Items[ServiceHostItem] = slot;
            string folder = Path.GetFileName(application.EndpointFolder.TrimEnd('/', '\\'));
            context.RewritePath("/WebServices/" + slot + "/" + folder + "/" + string.Join("/", segments, 1, segments.Length - 1), null,
                "ServiceApplication=" + segments[0] + "&" + RegisterForService(context), false);
            return true;
        }

        private static void EndRequest(HttpContext context)
        {
            string token = context.Items[ServiceTokenItem] as string;
            if (token != null)
            {
                IDictionary items;
                StandIn.PendingRequests.TryRemove(token, out items);
            }
            object slot = context.Items[ServiceHostItem];
            if (slot != null)
            {
                lock (busyServiceHosts)
                {
                    busyServiceHosts[(int)slot] = false;
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
