// Stand-in for SharePoint (assembly Microsoft.SharePoint): services, service instances, service
// applications, their proxies, proxy groups and load balancers. Not SharePoint's own code; see the
// README.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.Web;

namespace Microsoft.SharePoint.Administration
{
    public class SPService : SPPersistedObject
    {
        public SPService()
        {
        }

        public SPService(string name, SPFarm farm) : base(name, farm)
        {
        }

        public SPServiceApplicationCollection Applications
        {
            get { return new SPServiceApplicationCollection(this); }
        }

        public SPJobDefinitionCollection JobDefinitions
        {
            get { return new SPJobDefinitionCollection(this); }
        }

        /// <summary>The instances of this service on every server of the farm.</summary>
        public IEnumerable<SPServiceInstance> Instances
        {
            get { return this.Farm.All<SPServiceInstance>().Where(i => i.Service != null && i.Service.Id == this.Id).ToList(); }
        }

        public virtual SPAdministrationLink GetCreateApplicationLink(Type serviceApplicationType)
        {
            return null;
        }

        public virtual SPCreateApplicationOptions GetCreateApplicationOptions(Type serviceApplicationType)
        {
            return SPCreateApplicationOptions.None;
        }
    }

    public class SPIisWebService : SPService
    {
        public SPIisWebService()
        {
        }

        public SPIisWebService(SPFarm farm) : base(string.Empty, farm)
        {
        }
    }

    public sealed class SPServiceCollection : SPPersistedObjectCollection<SPService>
    {
        internal SPServiceCollection(SPFarm farm) : base(farm)
        {
        }
    }

    public class SPServiceInstance : SPPersistedObject
    {
        [Persisted]
        private SPService service;

        public SPServiceInstance()
        {
        }

        protected SPServiceInstance(string name, SPServer server, SPService service) : base(name, server)
        {
            this.service = service;
            this.Status = SPObjectStatus.Disabled;
        }

        public virtual SPServer Server
        {
            get { return this.Parent as SPServer; }
        }

        public SPService Service
        {
            get { return this.service; }
        }

        /// <summary>An instance is named after its service unless it says otherwise.</summary>
        public override string TypeName
        {
            get { return this.service != null ? this.service.TypeName : base.TypeName; }
        }

        public virtual SPActionLink ManageLink
        {
            get { return null; }
        }
    }

    public class SPIisWebServiceInstance : SPServiceInstance
    {
        public SPIisWebServiceInstance()
        {
        }

        public SPIisWebServiceInstance(SPServer server, SPIisWebService service) : base(string.Empty, server, service)
        {
        }
    }

    public sealed class SPServiceInstanceCollection : SPPersistedObjectCollection<SPServiceInstance>
    {
        internal SPServiceInstanceCollection(SPServer server) : base(server)
        {
        }
    }

    public class SPServiceProxy : SPPersistedObject
    {
        public SPServiceProxy()
        {
        }

        public SPServiceProxy(string name, SPFarm farm) : base(name, farm)
        {
        }

        public SPServiceApplicationProxyCollection ApplicationProxies
        {
            get { return new SPServiceApplicationProxyCollection(this); }
        }
    }

    public class SPIisWebServiceProxy : SPServiceProxy
    {
        public SPIisWebServiceProxy()
        {
        }

        public SPIisWebServiceProxy(SPFarm farm) : base(string.Empty, farm)
        {
        }
    }

    public sealed class SPServiceProxyCollection : SPPersistedObjectCollection<SPServiceProxy>
    {
        internal SPServiceProxyCollection(SPFarm farm) : base(farm)
        {
        }
    }

    public class SPServiceApplication : SPPersistedObject
    {
        [Persisted]
        private bool shared;

        public SPServiceApplication()
        {
        }

        protected SPServiceApplication(string name, SPService service) : base(name, service)
        {
        }

        public SPService Service
        {
            get { return (SPService)this.Parent; }
        }

        public virtual bool Shared
        {
            get { return this.shared; }
            set { this.shared = value; }
        }

        public virtual SPAdministrationLink ManageLink
        {
            get { return null; }
        }

        public virtual SPAdministrationLink PropertiesLink
        {
            get { return null; }
        }

        public virtual Version ApplicationVersion
        {
            get { return new Version(1, 0, 0, 0); }
        }

        public virtual Guid ApplicationClassId
        {
            get { return this.GetType().GUID; }
        }

        public virtual Uri Uri
        {
            get { return null; }
        }

        protected virtual void OnProcessIdentityChanged(SecurityIdentifier processSecurityIdentifier)
        {
        }

        /// <summary>Tells the application that its process runs under a new account.</summary>
        internal void ProcessIdentityChanged(SecurityIdentifier processSecurityIdentifier)
        {
            this.OnProcessIdentityChanged(processSecurityIdentifier);
        }
    }

    public abstract class SPIisWebServiceApplication : SPServiceApplication
    {
        [Persisted]
        private SPIisWebServiceApplicationPool applicationPool;

        protected SPIisWebServiceApplication()
        {
        }

        protected SPIisWebServiceApplication(string name, SPIisWebService service, SPIisWebServiceApplicationPool applicationPool) : base(name, service)
        {
            this.applicationPool = applicationPool;
        }

        public SPIisWebServiceApplicationPool ApplicationPool
        {
            get { return this.applicationPool; }
        }

        protected abstract string VirtualPath { get; }

        protected abstract string InstallPath { get; }

        /// <summary>The folder the endpoint's files are served from.</summary>
        internal string EndpointFolder
        {
            get { return this.InstallPath; }
        }

        /// <summary>
        /// The endpoint: {services base address}/{application id}/{virtual path}, the base address
        /// coming from a setting.
        /// </summary>
        public override Uri Uri
        {
            get
            {
                string root = StandIn.Setting(StandIn.ServicesUrlSetting) ?? "http://localhost/";
                return new Uri(new Uri(root.EndsWith("/") ? root : root + "/"), this.Id.ToString("N") + "/" + this.VirtualPath);
            }
        }

        /// <summary>The application whose endpoint the current request reached, found by the id in its address.</summary>
        public static SPIisWebServiceApplication Current
        {
            get
            {
                string path = null;
                if (HttpContext.Current != null)
                {
                    path = HttpContext.Current.Request.RawUrl;
                }
                else if (OperationContext.Current != null && OperationContext.Current.IncomingMessageHeaders.To != null)
                {
                    path = OperationContext.Current.IncomingMessageHeaders.To.PathAndQuery;
                }
                if (path == null)
                {
                    return null;
                }
                foreach (string segment in path.Split('/', '?', '&', '='))
                {
                    Guid id;
                    if (segment.Length == 32 && Guid.TryParseExact(segment, "N", out id))
                    {
                        return SPFarm.Local.GetObject(id) as SPIisWebServiceApplication;
                    }
                }
                return null;
            }
        }
    }

    public sealed class SPServiceApplicationCollection : SPPersistedObjectCollection<SPServiceApplication>
    {
        internal SPServiceApplicationCollection(SPService service) : base(service)
        {
        }
    }

    public class SPServiceApplicationProxy : SPPersistedObject
    {
        public SPServiceApplicationProxy()
        {
        }

        protected SPServiceApplicationProxy(string name, SPServiceProxy serviceProxy) : base(name, serviceProxy)
        {
        }

        public SPServiceProxy ServiceProxy
        {
            get { return (SPServiceProxy)this.Parent; }
        }

        public override void Delete()
        {
            foreach (SPServiceApplicationProxyGroup group in this.Farm.All<SPServiceApplicationProxyGroup>())
            {
                group.ProxyIds.Remove(this.Id);
            }
            base.Delete();
        }
    }

    public class SPIisWebServiceApplicationProxy : SPServiceApplicationProxy
    {
        [Persisted]
        private Uri serviceEndpointUri;

        public SPIisWebServiceApplicationProxy()
        {
        }

        protected SPIisWebServiceApplicationProxy(string name, SPIisWebServiceProxy serviceProxy, Uri serviceEndpointUri) : base(name, serviceProxy)
        {
            this.serviceEndpointUri = serviceEndpointUri;
        }

        public Uri ServiceEndpointUri
        {
            get { return this.serviceEndpointUri; }
        }

        /// <summary>Opens client.config in the given folder as a configuration.</summary>
        protected Configuration OpenClientConfiguration(string path)
        {
            ExeConfigurationFileMap map = new ExeConfigurationFileMap();
            map.ExeConfigFilename = Path.Combine(path, "client.config");
            return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
        }
    }

    public sealed class SPServiceApplicationProxyCollection : SPPersistedObjectCollection<SPServiceApplicationProxy>
    {
        internal SPServiceApplicationProxyCollection(SPServiceProxy proxy) : base(proxy)
        {
        }
    }

    /// <summary>The proxies web applications use; Default is the group every web application is in.</summary>
    public sealed class SPServiceApplicationProxyGroup : SPPersistedObject
    {
        [Persisted]
        internal List<Guid> ProxyIds = new List<Guid>();

        public SPServiceApplicationProxyGroup()
        {
        }

        internal SPServiceApplicationProxyGroup(string name, SPFarm farm) : base(name, farm)
        {
        }

        public static SPServiceApplicationProxyGroup Default
        {
            get
            {
                SPFarm farm = SPFarm.Local;
                SPServiceApplicationProxyGroup group = farm.All<SPServiceApplicationProxyGroup>().FirstOrDefault(g => g.Name.Length == 0);
                if (group == null)
                {
                    group = new SPServiceApplicationProxyGroup(string.Empty, farm);
                    group.Update();
                }
                return group;
            }
        }

        public IEnumerable<SPServiceApplicationProxy> Proxies
        {
            get { return this.ProxyIds.Select(id => this.Farm.GetObject(id)).OfType<SPServiceApplicationProxy>().ToList(); }
        }

        public void Add(SPServiceApplicationProxy proxy)
        {
            if (!this.ProxyIds.Contains(proxy.Id))
            {
                this.ProxyIds.Add(proxy.Id);
            }
        }
    }

    public class SPIisWebServiceApplicationPool : SPPersistedObject
    {
        [Persisted]
        private SecurityIdentifier processAccount;

        public SPIisWebServiceApplicationPool()
        {
        }

        internal SPIisWebServiceApplicationPool(string name, SPFarm farm, SecurityIdentifier processAccount) : base(name, farm)
        {
            this.processAccount = processAccount;
        }

        /// <summary>
        /// The account here is a SecurityIdentifier, where SharePoint returns an SPProcessAccount.
        /// </summary>
        public SecurityIdentifier ProcessAccount
        {
            get { return this.processAccount; }
        }

        /// <summary>Runs the pool under another account and tells every application in the pool.</summary>
        internal void ChangeProcessAccount(SecurityIdentifier account)
        {
            this.processAccount = account;
            this.Update();
            foreach (SPIisWebServiceApplication app in this.Farm.All<SPIisWebServiceApplication>().Where(a => a.ApplicationPool != null && a.ApplicationPool.Id == this.Id))
            {
                app.ProcessIdentityChanged(account);
            }
        }
    }

    public sealed class SPServiceProvisioningContext
    {
        private readonly SPIisWebServiceApplicationPool pool;

        internal SPServiceProvisioningContext(SPIisWebServiceApplicationPool pool)
        {
            this.pool = pool;
        }

        public SPIisWebServiceApplicationPool IisWebServiceApplicationPool
        {
            get { return this.pool; }
        }
    }

    public interface IServiceAdministration
    {
        SPServiceApplication CreateApplication(string name, Type serviceApplicationType, SPServiceProvisioningContext provisioningContext);

        SPServiceApplicationProxy CreateProxy(string name, SPServiceApplication serviceApplication, SPServiceProvisioningContext provisioningContext);

        SPPersistedTypeDescription GetApplicationTypeDescription(Type serviceApplicationType);

        Type[] GetApplicationTypes();
    }

    public interface IServiceProxyAdministration
    {
        SPServiceApplicationProxy CreateProxy(Type serviceApplicationProxyType, string name, Uri serviceApplicationUri, SPServiceProvisioningContext provisioningContext);

        SPPersistedTypeDescription GetProxyTypeDescription(Type serviceApplicationProxyType);

        Type[] GetProxyTypes();
    }

    public class SPAdministrationLink
    {
        public SPAdministrationLink(string url)
        {
            this.Url = url;
        }

        public string Url { get; private set; }
    }

    public class SPActionLink
    {
        public SPActionLink(string url)
        {
            this.Url = url;
        }

        public string Url { get; private set; }
    }

    public sealed class SPPersistedTypeDescription
    {
        public SPPersistedTypeDescription(string name, string description)
        {
            this.Name = name;
            this.Description = description;
        }

        public string Name { get; private set; }

        public string Description { get; private set; }
    }

    [Flags]
    public enum SPCreateApplicationOptions
    {
        None = 0,
        RequiresNoApplicationPool = 1
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class SupportedServiceApplicationAttribute : Attribute
    {
        public SupportedServiceApplicationAttribute(string applicationClassId, string applicationVersion, Type applicationProxyType)
        {
            this.ApplicationClassId = new Guid(applicationClassId);
            this.ApplicationVersion = new Version(applicationVersion);
            this.ApplicationProxyType = applicationProxyType;
        }

        public Guid ApplicationClassId { get; private set; }

        public Version ApplicationVersion { get; private set; }

        public Type ApplicationProxyType { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class IisWebServiceApplicationBackupBehaviorAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class IisWebServiceApplicationProxyBackupBehaviorAttribute : Attribute
    {
    }

    /// <summary>Hands out one endpoint after another for the operations a client runs.</summary>
    public abstract class SPServiceLoadBalancer
    {
        [Persisted]
        private bool provisioned;

        public virtual void Provision()
        {
            this.provisioned = true;
        }

        public virtual void Unprovision()
        {
            this.provisioned = false;
        }

        public abstract SPServiceLoadBalancerContext BeginOperation();
    }

    public sealed class SPRoundRobinServiceLoadBalancer : SPServiceLoadBalancer
    {
        [Persisted]
        private readonly List<Uri> endpoints;
        private int next;

        public SPRoundRobinServiceLoadBalancer(Uri serviceEndpointUri)
        {
            // Only this one address is ever kept, so BeginOperation hands it out every time.
            // SharePoint's round-robin balancer cycles through the endpoints of every online
            // instance of the service application.
            this.endpoints = new List<Uri> { serviceEndpointUri };
        }

        public override SPServiceLoadBalancerContext BeginOperation()
        {
            lock (this.endpoints)
            {
                Uri endpoint = this.endpoints[this.next % this.endpoints.Count];
                this.next++;
                return new SPServiceLoadBalancerContext(endpoint);
            }
        }
    }

    public enum SPServiceLoadBalancerStatus
    {
        Succeeded = 0,
        Failed = 1
    }

    public sealed class SPServiceLoadBalancerContext
    {
        internal SPServiceLoadBalancerContext(Uri endpointAddress)
        {
            this.EndpointAddress = endpointAddress;
            this.Status = SPServiceLoadBalancerStatus.Succeeded;
        }

        public Uri EndpointAddress { get; private set; }

        public SPServiceLoadBalancerStatus Status { get; set; }

        /// <summary>
        /// This does nothing here, so a Failed status set on the context never changes later
        /// choices. In SharePoint it reports the outcome to the load balancer, which takes a failed
        /// endpoint out of rotation for a while.
        /// </summary>
        public void EndOperation()
        {
        }
    }
}
