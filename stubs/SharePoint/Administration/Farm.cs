// Stand-in for SharePoint (assembly Microsoft.SharePoint): the farm, its servers, web services,
// web applications, solutions and outgoing mail. The host builds it from its farm file through the
// internal members. Not SharePoint's own code; see the README.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public sealed class SPFarm : SPPersistedObject
    {
        private static SPFarm local;
        private static readonly object localLock = new object();

        internal readonly Dictionary<Guid, SPPersistedObject> Store = new Dictionary<Guid, SPPersistedObject>();
        internal SPServer LocalServer;
        internal readonly SPFeatureCollection FarmFeatures;
        internal readonly List<SPFeatureDefinition> InstalledFeatures = new List<SPFeatureDefinition>();

        private SPFarm() : base("SharePoint_Config", null)
        {
            this.FarmFeatures = new SPFeatureCollection(this);
        }

        /// <summary>The farm this process belongs to; an empty farm with one server until the host fills it.</summary>
        public static SPFarm Local
        {
            get
            {
                lock (localLock)
                {
                    // When no farm exists yet, one is always built. SharePoint instead gives null
                    // for Local on a machine that is not joined to a farm.
                    if (local == null)
                    {
                        local = new SPFarm();
                        local.Store[local.Id] = local;
                        local.LocalServer = new SPServer(Environment.MachineName, local, SPServerRole.SingleServer);
                        local.LocalServer.Update();
                        new SPWebService(string.Empty, local).Update();
                        new SPWebService(SPWebService.AdministrationServiceName, local).Update();
                    }
                    return local;
                }
            }
        }

        /// <summary>Drops the whole farm; the next use of Local starts a new one.</summary>
        internal static void Reset()
        {
            lock (localLock)
            {
                local = null;
            }
        }

        public override SPFarm Farm
        {
            get { return this; }
        }

        public Version BuildVersion
        {
            // This is a fixed number, unlike SharePoint, which reports the build actually
            // installed in the farm.
            get { return new Version(15, 0, 4420, 1017); }
        }

        public SPServiceCollection Services
        {
            get { return new SPServiceCollection(this); }
        }

        public SPServiceProxyCollection ServiceProxies
        {
            get { return new SPServiceProxyCollection(this); }
        }

        public SPServerCollection Servers
        {
            get { return new SPServerCollection(this); }
        }

        public SPSolutionCollection Solutions
        {
            get { return new SPSolutionCollection(this); }
        }

        public SPFeatureDefinitionCollection FeatureDefinitions
        {
            get { return new SPFeatureDefinitionCollection(this); }
        }

        public SPPersistedObject GetObject(Guid id)
        {
            lock (this.Store)
            {
                SPPersistedObject found;
                return this.Store.TryGetValue(id, out found) ? found : null;
            }
        }

        /// <summary>The saved object of exactly this type with this name under the parent, or null.</summary>
        public SPPersistedObject GetObject(string name, Guid parentId, Type type)
        {
            lock (this.Store)
            {
                return this.Store.Values.FirstOrDefault(o => o.GetType() == type && o.Parent != null && o.Parent.Id == parentId
                    && string.Equals(o.Name, name ?? string.Empty, StringComparison.OrdinalIgnoreCase));
            }
        }

        internal IEnumerable<T> All<T>() where T : SPPersistedObject
        {
            lock (this.Store)
            {
                return this.Store.Values.OfType<T>().ToList();
            }
        }
    }

    public enum SPServerRole
    {
        Invalid = 0,
        WebFrontEnd = 1,
        Application = 2,
        SingleServer = 3
    }

    public class SPServer : SPPersistedObject
    {
        [Persisted]
        private string address;
        [Persisted]
        private SPServerRole role;

        public SPServer()
        {
        }

        internal SPServer(string name, SPFarm farm, SPServerRole role) : base(name, farm)
        {
            this.address = name;
            this.role = role;
        }

        /// <summary>A server object for a machine outside the farm, such as the outgoing mail server.</summary>
        public SPServer(string address) : base(address, null)
        {
            this.address = address;
            this.role = SPServerRole.Invalid;
        }

        public static SPServer Local
        {
            get { return SPFarm.Local.LocalServer; }
        }

        public string Address
        {
            get { return this.address; }
            set { this.address = value; }
        }

        public SPServerRole Role
        {
            get { return this.role; }
            set { this.role = value; }
        }

        public SPServiceInstanceCollection ServiceInstances
        {
            get { return new SPServiceInstanceCollection(this); }
        }
    }

    public sealed class SPServerCollection : SPPersistedObjectCollection<SPServer>
    {
        internal SPServerCollection(SPFarm farm) : base(farm)
        {
        }
    }

    public sealed class SPSolution : SPPersistedObject
    {
        private readonly Collection<SPWebApplication> deployedWebApplications = new Collection<SPWebApplication>();

        public SPSolution()
        {
        }

        internal SPSolution(string name, SPFarm farm) : base(name, farm)
        {
        }

        public Collection<SPWebApplication> DeployedWebApplications
        {
            get { return this.deployedWebApplications; }
        }

        public bool Deployed
        {
            // This is true only when at least one web application is listed. In SharePoint, a
            // solution deployed globally with no web applications also counts as deployed.
            get { return this.deployedWebApplications.Count > 0; }
        }
    }

    public sealed class SPSolutionCollection : SPPersistedObjectCollection<SPSolution>
    {
        internal SPSolutionCollection(SPFarm farm) : base(farm)
        {
        }
    }

    public class SPWebService : SPService
    {
        internal const string AdministrationServiceName = "WSS_Administration";
        private SPDatabaseServiceInstance defaultDatabaseInstance;

        public SPWebService()
        {
        }

        internal SPWebService(string name, SPFarm farm) : base(name, farm)
        {
        }

        public static SPWebService ContentService
        {
            get { return SPFarm.Local.Services.GetValue<SPWebService>(string.Empty); }
        }

        public static SPWebService AdministrationService
        {
            get { return SPFarm.Local.Services.GetValue<SPWebService>(AdministrationServiceName); }
        }

        public SPWebApplicationCollection WebApplications
        {
            get { return new SPWebApplicationCollection(this); }
        }

        /// <summary>The database server new databases go to: the SQL Server stand-in named by a setting.</summary>
        public SPDatabaseServiceInstance DefaultDatabaseInstance
        {
            get
            {
                if (this.defaultDatabaseInstance == null)
                {
                    this.defaultDatabaseInstance = new SPDatabaseServiceInstance(StandIn.RequiredSetting(StandIn.SqlServerSetting));
                }
                return this.defaultDatabaseInstance;
            }
        }

        /// <summary>Farm-scoped features live on the farm; both web services show them.</summary>
        public SPFeatureCollection Features
        {
            get { return this.Farm.FarmFeatures; }
        }

        /// <summary>
        /// Copies Central Administration's application content to this server. The host ships that
        /// content in place, so there is nothing to copy.
        /// </summary>
        public void ApplyApplicationContentToLocalServer()
        {
        }
    }

    public class SPDatabaseServiceInstance : SPServiceInstance
    {
        private readonly string dataSource;

        internal SPDatabaseServiceInstance(string dataSource)
        {
            this.dataSource = dataSource;
        }

        public string NormalizedDataSource
        {
            get { return this.dataSource; }
        }
    }

    public class SPWebApplication : SPPersistedObject
    {
        [Persisted]
        private Uri url;
        [Persisted]
        private string outboundMailSenderAddress;
        [Persisted]
        private SPOutboundMailServiceInstance outboundMailServiceInstance;
        internal readonly List<SPSite> SiteCollections = new List<SPSite>();
        internal readonly SPFeatureCollection WebApplicationFeatures;

        public SPWebApplication()
        {
            this.WebApplicationFeatures = new SPFeatureCollection(this);
        }

        internal SPWebApplication(string name, SPWebService service, Uri url) : base(name, service)
        {
            this.url = url;
            this.WebApplicationFeatures = new SPFeatureCollection(this);
        }

        public virtual bool IsAdministrationWebApplication
        {
            get { return false; }
        }

        public SPWebService WebService
        {
            get { return (SPWebService)this.Parent; }
        }

        public SPSiteCollection Sites
        {
            get { return new SPSiteCollection(this); }
        }

        public SPFeatureCollection Features
        {
            get { return this.WebApplicationFeatures; }
        }

        public string OutboundMailSenderAddress
        {
            get { return this.outboundMailSenderAddress; }
            set { this.outboundMailSenderAddress = value; }
        }

        public SPOutboundMailServiceInstance OutboundMailServiceInstance
        {
            get { return this.outboundMailServiceInstance; }
            set { this.outboundMailServiceInstance = value; }
        }

        /// <summary>The address the web application answers on.</summary>
        public Uri GetResponseUri(SPUrlZone zone)
        {
            // The zone argument is ignored and the one stored address is always returned.
            // SharePoint instead looks up the address mapped to the given zone.
            return this.url;
        }

        internal Uri Url
        {
            get { return this.url; }
        }
    }

    public enum SPUrlZone
    {
        /// <summary>
        /// Only the Default zone is defined here, unlike SharePoint, which also defines Intranet,
        /// Internet, Custom and Extranet.
        /// </summary>
        Default = 0
    }

    public sealed class SPWebApplicationCollection : SPPersistedObjectCollection<SPWebApplication>
    {
        internal SPWebApplicationCollection(SPWebService service) : base(service)
        {
        }
    }

    public sealed class SPAdministrationWebApplication : SPWebApplication
    {
        public SPAdministrationWebApplication()
        {
        }

        internal SPAdministrationWebApplication(string name, SPWebService service, Uri url) : base(name, service, url)
        {
        }

        public static SPAdministrationWebApplication Local
        {
            get { return SPWebService.AdministrationService.WebApplications.OfType<SPAdministrationWebApplication>().FirstOrDefault(); }
        }

        public override bool IsAdministrationWebApplication
        {
            get { return true; }
        }
    }

    /// <summary>The farm's outgoing mail: its Server is the SMTP server the farm file names.</summary>
    public sealed class SPOutboundMailServiceInstance : SPServiceInstance
    {
        [Persisted]
        private SPServer mailServer;

        public SPOutboundMailServiceInstance()
        {
        }

        internal SPOutboundMailServiceInstance(SPServer farmServer, string smtpAddress) : base("Outbound Mail", farmServer, null)
        {
            this.mailServer = new SPServer(smtpAddress);
        }

        public override SPServer Server
        {
            get { return this.mailServer; }
        }
    }

    public sealed class SPOutboundMailServiceInstanceCollection : SPPersistedObjectCollection<SPOutboundMailServiceInstance>
    {
        public SPOutboundMailServiceInstanceCollection(SPServer server) : base(server)
        {
        }
    }
}
