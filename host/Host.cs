// The example host: the ASP.NET application that does SharePoint's part. At start it builds the
// stand-in farm from the farm file; for every request it sets the user and SPContext from the URL
// and maps the virtual folders SharePoint serves under every web. See the README.
using System;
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
        }

        private void BeginRequest(HttpContext context)
        {
            HttpCookie user = context.Request.Cookies["StandInUser"];
            context.Items[StandIn.UserItem] = user != null && user.Value.Length > 0 ? HttpUtility.UrlDecode(user.Value) : FarmFile.DefaultUser;

            Uri url = context.Request.Url;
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
                }
            }
            foreach (string folder in VirtualFolders)
            {
                int at = path.IndexOf(folder, StringComparison.OrdinalIgnoreCase);
                if (at > 0)
                {
                    context.RewritePath(path.Substring(at), null, context.Request.QueryString.ToString(), false);
                    break;
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
