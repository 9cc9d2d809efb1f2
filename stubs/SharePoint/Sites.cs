// Stand-in for SharePoint (assembly Microsoft.SharePoint): site collections and webs, held in
// memory by their web application. Not SharePoint's own code; see the README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    [Serializable]
    public class SPException : Exception
    {
        public SPException()
        {
        }

        public SPException(string message) : base(message)
        {
        }

        public SPException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected SPException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>The HRESULT SharePoint reports; COR_E_EXCEPTION unless set otherwise.</summary>
        public int ErrorCode
        {
            get { return this.HResult; }
        }
    }

    public sealed class SPContentDatabase
    {
        internal SPContentDatabase(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// A site collection. Every SPSite object made for the same collection shares its webs,
    /// users, groups and features.
    /// </summary>
    public class SPSite : IDisposable
    {
        internal SPWebApplication webApplication;
        internal Guid id;
        internal string serverRelativeUrl;
        internal SPWeb rootWeb;
        internal List<SPWeb> allWebs;
        internal SPFeatureCollection features;
        internal SPContentDatabase contentDatabase;
        internal List<SPUser> users;
        internal List<SPGroup> groups;
        internal List<SPListTemplateDefinition> listTemplates;
        internal int[] nextPrincipalId;

        /// <summary>Creates a new, empty site collection in the web application (the host uses it).</summary>
        internal SPSite(SPWebApplication webApplication, string serverRelativeUrl, string title, string contentDatabaseName)
        {
            this.webApplication = webApplication;
            this.id = Guid.NewGuid();
            this.serverRelativeUrl = NormaliseUrl(serverRelativeUrl);
            this.allWebs = new List<SPWeb>();
            this.features = new SPFeatureCollection(this);
            this.contentDatabase = new SPContentDatabase(contentDatabaseName);
            this.users = new List<SPUser>();
            this.groups = new List<SPGroup>();
            this.listTemplates = new List<SPListTemplateDefinition>();
            this.nextPrincipalId = new int[] { 1 };
            webApplication.SiteCollections.Add(this);
            this.rootWeb = new SPWeb(this, null, this.serverRelativeUrl, title);
            this.allWebs.Add(this.rootWeb);
        }

        public SPSite(Guid id) : this(Find(s => s.id == id, id.ToString()))
        {
        }

        /// <summary>Opens the site collection that holds this absolute or server-relative URL.</summary>
        public SPSite(string requestUrl) : this(FindByUrl(requestUrl))
        {
        }

        private SPSite(SPSite shared)
        {
            this.webApplication = shared.webApplication;
            this.id = shared.id;
            this.serverRelativeUrl = shared.serverRelativeUrl;
            this.rootWeb = shared.rootWeb;
            this.allWebs = shared.allWebs;
            this.features = shared.features;
            this.contentDatabase = shared.contentDatabase;
            this.users = shared.users;
            this.groups = shared.groups;
            this.listTemplates = shared.listTemplates;
            this.nextPrincipalId = shared.nextPrincipalId;
        }

        internal static string NormaliseUrl(string url)
        {
            url = "/" + (url ?? string.Empty).Trim('/');
            return url;
        }

        internal static IEnumerable<SPSite> AllSites
        {
            get { return SPFarm.Local.All<SPWebApplication>().SelectMany(w => w.SiteCollections).ToList(); }
        }

        private static SPSite Find(Func<SPSite, bool> match, string what)
        {
            SPSite site = AllSites.FirstOrDefault(match);
            if (site == null)
            {
                throw new FileNotFoundException(string.Format("The site {0} could not be found in the Web application.", what));
            }
            return site;
        }

        internal static SPSite FindByUrl(string url)
        {
            Uri absolute;
            string path = url;
            SPWebApplication app = null;
            if (Uri.TryCreate(url, UriKind.Absolute, out absolute))
            {
                path = absolute.AbsolutePath;
                app = SPFarm.Local.All<SPWebApplication>().FirstOrDefault(w => w.Url != null && Uri.Compare(w.Url, absolute, UriComponents.SchemeAndServer,
                    UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0);
            }
            path = NormaliseUrl(Uri.UnescapeDataString(path.Split('?')[0]));
            return Find(s => (app == null || s.webApplication == app) && IsUnder(path, s.serverRelativeUrl), url);
        }

        /// <summary>True when path is the folder or lies beneath it.</summary>
        internal static bool IsUnder(string path, string folder)
        {
            folder = NormaliseUrl(folder);
            path = NormaliseUrl(path);
            return folder == "/" || string.Equals(path, folder, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);
        }

        public Guid ID
        {
            get { return this.id; }
        }

        public SPWebApplication WebApplication
        {
            get { return this.webApplication; }
        }

        public string ServerRelativeUrl
        {
            get { return this.serverRelativeUrl; }
        }

        public string Url
        {
            get { return AbsoluteUrl(this.webApplication, this.serverRelativeUrl); }
        }

        internal static string AbsoluteUrl(SPWebApplication app, string serverRelativeUrl)
        {
            string root = app.Url == null ? string.Empty : app.Url.GetLeftPart(UriPartial.Authority);
            return root + (serverRelativeUrl == "/" ? string.Empty : serverRelativeUrl);
        }

        public SPWeb RootWeb
        {
            get { return this.rootWeb; }
        }

        public SPWebCollection AllWebs
        {
            get { return new SPWebCollection(this.allWebs.ToList()); }
        }

        public SPFeatureCollection Features
        {
            get { return this.features; }
        }

        public SPContentDatabase ContentDatabase
        {
            get { return this.contentDatabase; }
        }

        public bool CatchAccessDeniedException { get; set; }

        /// <summary>
        /// In this stub this always returns the one shared root web, whatever URL the SPSite was
        /// opened with. SharePoint instead returns a new SPWeb for the web at the URL passed to the
        /// SPSite constructor.
        /// </summary>
        public SPWeb OpenWeb()
        {
            return this.rootWeb;
        }

        public SPWeb OpenWeb(Guid gWebId)
        {
            SPWeb web = this.allWebs.FirstOrDefault(w => w.ID == gWebId);
            if (web == null)
            {
                throw new FileNotFoundException(string.Format("The web {0} could not be found in the site collection {1}.", gWebId, this.Url));
            }
            return web;
        }

        /// <summary>Opens the web at this server- or site-relative URL.</summary>
        public SPWeb OpenWeb(string strUrl)
        {
            string path = strUrl.StartsWith("/") ? strUrl : this.serverRelativeUrl.TrimEnd('/') + "/" + strUrl;
            SPWeb web = this.allWebs.FirstOrDefault(w => string.Equals(w.ServerRelativeUrl, NormaliseUrl(path), StringComparison.OrdinalIgnoreCase));
            if (web == null)
            {
                throw new FileNotFoundException(string.Format("The web {0} could not be found in the site collection {1}.", strUrl, this.Url));
            }
            return web;
        }

        /// <summary>The deepest web whose URL holds this server-relative path.</summary>
        internal SPWeb WebForPath(string path)
        {
            return this.allWebs.Where(w => IsUnder(path, w.ServerRelativeUrl)).OrderByDescending(w => w.ServerRelativeUrl.Length).First();
        }

        /// <summary>
        /// Dispose does nothing in this stub. In SharePoint it releases the object's unmanaged
        /// resources. Here every SPSite opened for the same collection shares one in-memory state,
        /// so that state stays usable after disposal.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class SPSiteCollection : IEnumerable<SPSite>
    {
        private readonly SPWebApplication application;

        internal SPSiteCollection(SPWebApplication application)
        {
            this.application = application;
        }

        public int Count
        {
            get { return this.application.SiteCollections.Count; }
        }

        public SPSite this[int index]
        {
            get { return this.application.SiteCollections[index]; }
        }

        public SPSite this[string url]
        {
            get { return this.application.SiteCollections.FirstOrDefault(s => string.Equals(s.ServerRelativeUrl, SPSite.NormaliseUrl(url), StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator<SPSite> GetEnumerator()
        {
            return this.application.SiteCollections.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    public sealed class SPWebCollection : IEnumerable<SPWeb>
    {
        private readonly List<SPWeb> webs;

        internal SPWebCollection(List<SPWeb> webs)
        {
            this.webs = webs;
        }

        public int Count
        {
            get { return this.webs.Count; }
        }

        public SPWeb this[int index]
        {
            get { return this.webs[index]; }
        }

        public SPWeb this[Guid id]
        {
            get { return this.webs.First(w => w.ID == id); }
        }

        public IEnumerator<SPWeb> GetEnumerator()
        {
            return this.webs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    /// <summary>A web. Each web exists once; SPWeb objects are shared by all who open it.</summary>
    public class SPWeb : IDisposable
    {
        private readonly SPSite site;
        private readonly SPWeb parentWeb;
        private readonly Guid id = Guid.NewGuid();
        private readonly string serverRelativeUrl;
        internal readonly List<SPList> lists = new List<SPList>();
        internal readonly Dictionary<string, SPFileData> files = new Dictionary<string, SPFileData>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<SPContentType> contentTypes = new List<SPContentType>();
        internal readonly List<SPField> siteFields = new List<SPField>();
        internal readonly List<SPRoleDefinition> roleDefinitions = new List<SPRoleDefinition>();
        internal readonly SPRoleAssignmentCollection roleAssignments;
        internal readonly List<KeyValuePair<int, SPEventReceiverDefinition>> templateReceivers = new List<KeyValuePair<int, SPEventReceiverDefinition>>();
        private readonly Hashtable allProperties = new Hashtable(StringComparer.OrdinalIgnoreCase);
        private readonly SPFeatureCollection features;
        private readonly SPFolder rootFolder;

        internal SPWeb(SPSite site, SPWeb parentWeb, string serverRelativeUrl, string title)
        {
            this.site = site;
            this.parentWeb = parentWeb;
            this.serverRelativeUrl = SPSite.NormaliseUrl(serverRelativeUrl);
            this.Title = title;
            this.features = new SPFeatureCollection(this);
            this.roleAssignments = new SPRoleAssignmentCollection(this);
            this.rootFolder = new SPFolder(this, null, this.serverRelativeUrl);
            this.Language = 1033;
            if (parentWeb == null)
            {
                SPBuiltIns.AddTo(this);
            }
        }

        /// <summary>Adds a web beneath this one (the host uses it).</summary>
        internal SPWeb AddWeb(string leafName, string title)
        {
            SPWeb web = new SPWeb(this.site, this, this.serverRelativeUrl.TrimEnd('/') + "/" + leafName, title);
            this.site.allWebs.Add(web);
            return web;
        }

        public Guid ID
        {
            get { return this.id; }
        }

        public string Title { get; set; }

        public string Description { get; set; }

        public uint Language { get; set; }

        public CultureInfo Locale
        {
            get { return new CultureInfo((int)this.Language); }
        }

        /// <summary>The web's regional settings; its time zone is the machine's.</summary>
        public SPRegionalSettings RegionalSettings
        {
            get { return new SPRegionalSettings(); }
        }

        public SPSite Site
        {
            get { return this.site; }
        }

        public SPWeb ParentWeb
        {
            get { return this.parentWeb; }
        }

        public bool IsRootWeb
        {
            get { return this.parentWeb == null; }
        }

        public string ServerRelativeUrl
        {
            get { return this.serverRelativeUrl; }
        }

        public string Url
        {
            get { return SPSite.AbsoluteUrl(this.site.WebApplication, this.serverRelativeUrl); }
        }

        public SPWebCollection Webs
        {
            get { return new SPWebCollection(this.site.allWebs.Where(w => w.parentWeb == this).ToList()); }
        }

        public SPListCollection Lists
        {
            get { return new SPListCollection(this); }
        }

        public SPFolder RootFolder
        {
            get { return this.rootFolder; }
        }

        public SPFileCollection Files
        {
            get { return new SPFileCollection(this, this.rootFolder); }
        }

        public Hashtable AllProperties
        {
            get { return this.allProperties; }
        }

        public SPFeatureCollection Features
        {
            get { return this.features; }
        }

        public bool AllowUnsafeUpdates { get; set; }

        /// <summary>The content types defined on this web and the webs above it.</summary>
        public SPContentTypeCollection ContentTypes
        {
            get { return new SPContentTypeCollection(this.AvailableContentTypeList(), null, this); }
        }

        public SPContentTypeCollection AvailableContentTypes
        {
            // Here this is the same collection as ContentTypes. In SharePoint, ContentTypes holds
            // only the web's own content types, and AvailableContentTypes adds those of the parent
            // webs.
            get { return this.ContentTypes; }
        }

        internal List<SPContentType> AvailableContentTypeList()
        {
            List<SPContentType> all = new List<SPContentType>();
            for (SPWeb web = this; web != null; web = web.parentWeb)
            {
                all.AddRange(web.contentTypes.Where(ct => !all.Any(a => a.Id == ct.Id)));
            }
            return all;
        }

        /// <summary>The site columns defined on this web and the webs above it.</summary>
        public SPFieldCollection Fields
        {
            // In SharePoint, Fields holds only the columns defined on this web, and
            // AvailableFields adds those inherited from parent webs. This stub merges both into
            // Fields, so a column defined on more than one web appears once per web.
            get
            {
                List<SPField> all = new List<SPField>();
                for (SPWeb web = this; web != null; web = web.parentWeb)
                {
                    all.AddRange(web.siteFields);
                }
                return new SPFieldCollection(all, null, this);
            }
        }

        public SPUser CurrentUser
        {
            get
            {
                string login = StandIn.CurrentLogin;
                return this.site.users.FirstOrDefault(u => string.Equals(u.LoginName, login, StringComparison.OrdinalIgnoreCase))
                    ?? this.EnsureUser(login);
            }
        }

        /// <summary>Every user and domain group known to the site collection.</summary>
        public SPUserCollection SiteUsers
        {
            get { return new SPUserCollection(this.site.users.ToList()); }
        }

        public SPUserCollection AllUsers
        {
            // Here this is the same set as SiteUsers. In SharePoint they are separate collections:
            // AllUsers covers the users who are members of the site or who have browsed to it.
            get { return this.SiteUsers; }
        }

        /// <summary>
        /// The user or domain group with this login (or name, or e-mail address); a principal not
        /// yet known to the site collection is looked up in the directory and added.
        /// </summary>
        public SPUser EnsureUser(string logonName)
        {
            if (string.IsNullOrEmpty(logonName))
            {
                throw new ArgumentNullException("logonName");
            }
            SPUser user = this.site.users.FirstOrDefault(u => string.Equals(u.LoginName, logonName, StringComparison.OrdinalIgnoreCase));
            if (user != null)
            {
                return user;
            }
            if (string.Equals(logonName, StandIn.SystemAccount, StringComparison.OrdinalIgnoreCase))
            {
                return this.AddUser(StandIn.SystemAccount, "System Account", string.Empty, string.Empty, false, true);
            }
            SPDirectoryEntry entry = SPDirectoryEntry.Resolve(logonName);
            if (entry == null)
            {
                throw new SPException(string.Format("The user does not exist or is not unique."));
            }
            user = this.site.users.FirstOrDefault(u => string.Equals(u.LoginName, entry.LoginName, StringComparison.OrdinalIgnoreCase));
            return user ?? this.AddUser(entry.LoginName, entry.DisplayName, entry.Email, entry.Sid, entry.IsGroup, false);
        }

        internal SPUser AddUser(string login, string name, string email, string sid, bool isDomainGroup, bool isSiteAdmin)
        {
            lock (this.site.users)
            {
                SPUser user = new SPUser(this.site, this.site.nextPrincipalId[0]++, login, name, email, sid, isDomainGroup);
                user.IsSiteAdmin = isSiteAdmin;
                this.site.users.Add(user);
                return user;
            }
        }

        /// <summary>The SharePoint groups of the site collection that hold a role on this web.</summary>
        public SPGroupCollection Groups
        {
            get
            {
                return new SPGroupCollection(this, this.site.groups.Where(g => this.EffectiveRoleAssignments.Any(a => a.Member == g)).ToList());
            }
        }

        public SPGroupCollection SiteGroups
        {
            get { return new SPGroupCollection(this, this.site.groups.ToList()); }
        }

        public SPRoleDefinitionCollection RoleDefinitions
        {
            get { return new SPRoleDefinitionCollection(this.RootOfRoles().roleDefinitions); }
        }

        private SPWeb RootOfRoles()
        {
            return this.site.rootWeb ?? this;
        }

        public SPRoleAssignmentCollection RoleAssignments
        {
            get { return this.roleAssignments; }
        }

        /// <summary>The role assignments that apply here: the web's own, else its parent's.</summary>
        internal SPRoleAssignmentCollection EffectiveRoleAssignments
        {
            get { return this.roleAssignments.Count > 0 || this.parentWeb == null ? this.roleAssignments : this.parentWeb.EffectiveRoleAssignments; }
        }

        public bool DoesUserHavePermissions(SPBasePermissions permissionMask)
        {
            return this.EffectiveRoleAssignments.Grants(this.CurrentUser, permissionMask);
        }

        public bool DoesUserHavePermissions(string login, SPBasePermissions permissionMask)
        {
            return this.EffectiveRoleAssignments.Grants(this.EnsureUser(login), permissionMask);
        }

        /// <summary>
        /// The file at this absolute, server-relative or web-relative URL; a file object whose
        /// Exists is false when there is none.
        /// </summary>
        public SPFile GetFile(string strUrl)
        {
            return SPFile.Find(this, strUrl);
        }

        public SPFolder GetFolder(string strUrl)
        {
            return SPFolder.Find(this, strUrl);
        }

        /// <summary>The list whose root folder has this URL; throws FileNotFoundException when there is none.</summary>
        public SPList GetList(string strUrl)
        {
            string path = this.ServerRelativePath(strUrl);
            SPList list = this.lists.FirstOrDefault(l => SPSite.IsUnder(path, l.RootFolder.ServerRelativeUrl));
            if (list == null)
            {
                throw new FileNotFoundException(string.Format("The list {0} does not exist.", strUrl));
            }
            return list;
        }

        /// <summary>Turns an absolute, server-relative or web-relative URL into a server-relative path.</summary>
        internal string ServerRelativePath(string url)
        {
            Uri absolute;
            if (Uri.TryCreate(url, UriKind.Absolute, out absolute) && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
            {
                url = absolute.AbsolutePath;
            }
            url = Uri.UnescapeDataString(url.Split('?')[0]);
            if (!url.StartsWith("/"))
            {
                url = this.serverRelativeUrl.TrimEnd('/') + "/" + url;
            }
            return SPSite.NormaliseUrl(url);
        }

        public DataTable GetSiteData(SPSiteDataQuery query)
        {
            return SPCaml.RunSiteDataQuery(this, query);
        }

        /// <summary>
        /// Update does nothing in this stub. Changes to Title, AllProperties and the rest take
        /// effect in memory at once. In SharePoint, changes to the web are committed to the
        /// database only when Update is called.
        /// </summary>
        public void Update()
        {
        }

        /// <summary>
        /// Dispose does nothing in this stub, unlike SharePoint, where it releases the web's
        /// unmanaged resources. The same SPWeb object is handed to every caller, so it stays usable
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
        }

        public override string ToString()
        {
            return this.Url;
        }
    }

    /// <summary>A web's regional settings; its time zone is the machine's.</summary>
    public sealed class SPRegionalSettings
    {
        public SPTimeZone TimeZone
        {
            get { return new SPTimeZone(); }
        }
    }

    /// <summary>A web's time zone: list item values are in its local time, the rest in UTC.</summary>
    public sealed class SPTimeZone
    {
        public DateTime LocalTimeToUTC(DateTime date)
        {
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(date, DateTimeKind.Unspecified), TimeZoneInfo.Local);
        }

        public DateTime UTCToLocalTime(DateTime date)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(date, DateTimeKind.Unspecified), TimeZoneInfo.Local);
        }
    }

    /// <summary>The request's site, web, list and item, as the host sets them from the URL.</summary>
    public sealed class SPContext
    {
        internal const string ContextItem = "StandIn.SPContext";
        private SPListItem listItem;

        internal SPContext(SPWeb web, SPList list, int itemId)
        {
            this.Web = web;
            this.Site = web.Site;
            this.List = list;
            this.ItemId = itemId;
            this.FormContext = new SPFormContext();
        }

        /// <summary>The context of the current request, or null outside a request.</summary>
        public static SPContext Current
        {
            get
            {
                IDictionary request = StandIn.RequestItems;
                return request == null ? null : request[ContextItem] as SPContext;
            }
        }

        public static SPContext GetContext(System.Web.HttpContext context, Guid viewId, Guid listId, SPWeb web)
        {
            return new SPContext(web, listId == Guid.Empty ? null : web.Lists[listId], 0);
        }

        public SPWeb Web { get; private set; }

        public SPSite Site { get; private set; }

        public SPList List { get; private set; }

        public Guid ListId
        {
            get { return this.List == null ? Guid.Empty : this.List.ID; }
        }

        public int ItemId { get; private set; }

        public SPListItem ListItem
        {
            get
            {
                if (this.listItem == null && this.List != null && this.ItemId > 0)
                {
                    this.listItem = this.List.GetItemById(this.ItemId);
                }
                else if (this.listItem == null && this.List != null && this.FormContext.FormMode == SPControlMode.New)
                {
                    this.listItem = this.List.AddItem();
                }
                return this.listItem;
            }
            internal set
            {
                this.listItem = value;
            }
        }

        public string RootFolderUrl
        {
            get { return this.List == null ? string.Empty : this.List.RootFolder.ServerRelativeUrl; }
        }

        public bool IsDesignTime
        {
            get { return false; }
        }

        public SPFormContext FormContext { get; private set; }
    }

    public enum SPControlMode
    {
        Invalid = 0,
        Display = 1,
        Edit = 2,
        New = 3
    }

    /// <summary>The field controls of the list form the request renders.</summary>
    public sealed class SPFormContext
    {
        private readonly ArrayList fieldControls = new ArrayList();

        public ArrayList FieldControlCollection
        {
            get { return this.fieldControls; }
        }

        public SPControlMode FormMode { get; set; }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>Runs the code as the system account.</summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            StandIn.Elevate(() => secureCode());
        }

        public static bool CatchAccessDeniedException { get; set; }
    }
}
