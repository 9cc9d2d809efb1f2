// The example host: builds the SharePoint stand-in's farm from the farm file (web applications,
// site collections, webs, lists, groups, outgoing mail, the deployed solution). The directory part
// of the file is read by the AccountManagement stand-in itself. See the README.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Zenvera.Host
{
    /// <summary>
    /// Reads a farm file and builds a new stand-in farm from it.
    /// </summary>
    public static class FarmFile
    {
        /// <summary>
        /// The user requests run as when they name no other.
        /// </summary>
        public static string DefaultUser { get; private set; }

        /// <summary>
        /// Replaces the farm with the one the file describes; %NAME% in URLs takes environment variables.
        /// </summary>
        public static void Load(string path)
        {
            // The path is made absolute before it is put into the process environment, so anything
            // that reads ZENVERA_FARM_FILE later gets the same file whatever its current directory
            // is.
            path = Path.GetFullPath(path);
            Environment.SetEnvironmentVariable("ZENVERA_FARM_FILE", path);
            XElement file = XElement.Load(path);
            // Reset must run before SPFarm.Local is read, so that farm and every object created
            // below belong to the new farm that this method fills.
            SPFarm.Reset();
            SPFarm farm = SPFarm.Local;
            // A missing DefaultUser attribute casts to null, so requests then have no default
            // login.
            DefaultUser = (string)file.Attribute("DefaultUser");

            XElement server = file.Element("Server");
            // The Server element is optional; without it the local server's name, address and
            // saved state are left as they are.
            if (server != null)
            {
                SPServer.Local.Name = (string)server.Attribute("Name");
                SPServer.Local.Address = (string)server.Attribute("Name");
                SPServer.Local.Update();
            }

            XElement mail = file.Element("OutgoingMail");
            // outbound stays null when there is no OutgoingMail element, and then every web
            // application below gets a null mail instance and a null sender address.
            SPOutboundMailServiceInstance outbound = null;
            if (mail != null)
            {
                outbound = new SPOutboundMailServiceInstance(SPServer.Local, (string)mail.Attribute("Server"));
                outbound.Status = SPObjectStatus.Online;
                outbound.Update();
            }

            // Central Administration and content web applications are built in the order they
            // appear in the file, and this loop ends before the Solution loop starts, so
            // DeployedTo can name any application in the file.
            foreach (XElement appXml in file.Elements().Where(e => e.Name == "CentralAdministration" || e.Name == "WebApplication"))
            {
                Uri url = new Uri(Environment.ExpandEnvironmentVariables((string)appXml.Attribute("Url")));
                SPWebApplication app = appXml.Name == "CentralAdministration"
                    ? new SPAdministrationWebApplication((string)appXml.Attribute("Name"), SPWebService.AdministrationService, url)
                    : new SPWebApplication((string)appXml.Attribute("Name"), SPWebService.ContentService, url);
                app.OutboundMailServiceInstance = outbound;
                app.OutboundMailSenderAddress = mail == null ? null : (string)mail.Attribute("Sender");
                // The application is saved before its sites are created on it.
                app.Update();
                foreach (XElement siteXml in appXml.Elements("Site"))
                {
                    LoadSite(app, siteXml);
                }
            }

            foreach (XElement solutionXml in file.Elements("Solution"))
            {
                SPSolution solution = new SPSolution((string)solutionXml.Attribute("Name"), farm);
                // DeployedTo is a semicolon list of web application names. "Intranet; Portal;"
                // yields "Intranet" and " Portal", each trimmed before lookup; empty entries are
                // dropped. First throws when a name matches no application.
                foreach (string appName in ((string)solutionXml.Attribute("DeployedTo") ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    solution.DeployedWebApplications.Add(farm.All<SPWebApplication>().First(a => a.Name == appName.Trim()));
                }
                solution.Update();
            }
        }

        private static void LoadSite(SPWebApplication app, XElement siteXml)
        {
            // When the ContentDatabase attribute is absent, the database name defaults to
            // WSS_Content.
            SPSite site = new SPSite(app, (string)siteXml.Attribute("Url"), (string)siteXml.Attribute("Title"), (string)siteXml.Attribute("ContentDatabase") ?? "WSS_Content");
            SPWeb rootWeb = site.RootWeb;
            foreach (string owner in ((string)siteXml.Attribute("Administrators") ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Each login in the semicolon list is ensured on the root web first, so it does
                // not need to exist there already, and is then made a site collection
                // administrator.
                rootWeb.EnsureUser(owner.Trim()).IsSiteAdmin = true;
            }
            foreach (XElement groupXml in siteXml.Elements("Group"))
            {
                // SiteGroups.Add returns nothing, so the group is read back by the same name on
                // the next line to add its members.
                rootWeb.SiteGroups.Add((string)groupXml.Attribute("Name"), null, null, (string)groupXml.Attribute("Description"));
                SPGroup group = rootWeb.SiteGroups[(string)groupXml.Attribute("Name")];
                foreach (XElement member in groupXml.Elements("Member"))
                {
                    // Members are ensured on the root web, so a login does not have to be a user
                    // of the site before it joins the group.
                    group.AddUser(rootWeb.EnsureUser((string)member.Attribute("Login")));
                }
                // The group gets its rights on the root web through a single assignment, bound to
                // the role definition named by the Role attribute.
                SPRoleAssignment assignment = new SPRoleAssignment(group);
                assignment.RoleDefinitionBindings.Add(rootWeb.RoleDefinitions[(string)groupXml.Attribute("Role")]);
                rootWeb.RoleAssignments.Add(assignment);
            }
            // The root web is filled only after administrators and groups exist, so the Site
            // element's own List and Web children describe the root web.
            LoadWeb(rootWeb, siteXml);
        }

        /// <summary>
        /// Recurses through nested Web elements, so the depth of the XML nesting becomes the depth
        /// of the web hierarchy. Lists are created before the subwebs of the same element.
        /// </summary>
        private static void LoadWeb(SPWeb web, XElement webXml)
        {
            foreach (XElement listXml in webXml.Elements("List"))
            {
                // Template is required: casting a missing attribute to int throws. A missing
                // Description becomes the empty string.
                Guid id = web.Lists.Add((string)listXml.Attribute("Title"), (string)listXml.Attribute("Description") ?? string.Empty, (string)listXml.Attribute("Url"),
                    null, (int)listXml.Attribute("Template"), null);
                SPList list = web.Lists[id];
                // Without a Versioning attribute the list keeps what its template gave it. The
                // next three settings fall back to false whatever the template set.
                list.EnableVersioning = (bool?)listXml.Attribute("Versioning") ?? list.EnableVersioning;
                list.EnableMinorVersions = (bool?)listXml.Attribute("MinorVersions") ?? false;
                list.EnableModeration = (bool?)listXml.Attribute("Moderation") ?? false;
                list.ForceCheckout = (bool?)listXml.Attribute("ForceCheckout") ?? false;
            }
            foreach (XElement subWebXml in webXml.Elements("Web"))
            {
                LoadWeb(web.AddWeb((string)subWebXml.Attribute("Url"), (string)subWebXml.Attribute("Title")), subWebXml);
            }
        }
    }
}
