/*
 * Registers a farm-level service that offers exactly one service application type,
 * ZenveraServiceApplication, and creates, describes and removes its applications and proxies.
 * Administration pages reach it through the create link and options, then through
 * CreateApplication, which reuses an application already persisted under the same name or builds a
 * new one through ZenveraServiceApplication.Create. CreateProxy makes sure a ZenveraServiceProxy
 * exists in the farm and then finds or builds an application proxy pointing at the application's
 * endpoint Uri. GetOrCreateService and RemoveService manage the farm-wide singleton, and
 * RemoveService tears objects down children first: applications, application proxies, per-server
 * instances, then the proxy and the service.
 */
namespace Zenvera.Service
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Utilities;

    /// <summary>
    /// Defines ZenveraService.
    /// </summary>
    [Guid("8dddbedd-23dc-4da0-a8e4-3339c08da82a")]
    internal sealed class ZenveraService : SPIisWebService, IServiceAdministration
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ZenveraService"/> class.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public ZenveraService() : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZenveraService"/> class.
        /// </summary>
        /// <param name="farm">The farm<see cref="SPFarm"/>.</param>
        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "Ok")]
        internal ZenveraService(SPFarm farm) : base(farm)
        {
        }

        /// <summary>
        /// Gets the TypeName.
        /// </summary>
        public override string TypeName
        {
            // The name is read from the Zenvera.Service.ServiceResources resource file using the
            // LCID of the calling thread's culture, so the displayed text follows whoever is
            // asking rather than a fixed language.
            get { return SPUtility.GetLocalizedString("$Resources:ServiceName", "Zenvera.Service.ServiceResources", (uint)System.Threading.Thread.CurrentThread.CurrentCulture.LCID) ; }
        }

        /// <summary>
        /// The GetCreateApplicationLink.
        /// </summary>
        /// <param name="serviceApplicationType">The serviceApplicationType<see cref="Type"/>.</param>
        /// <returns>The <see cref="SPAdministrationLink"/>.</returns>
        public override SPAdministrationLink GetCreateApplicationLink(Type serviceApplicationType)
        {
            // Only ZenveraServiceApplication can be created through this service; other types
            // throw NotSupportedException.
            if (serviceApplicationType != typeof(ZenveraServiceApplication))
            {
                throw new NotSupportedException();
            }
            // The path is fixed and relative to Central Administration; because only one
            // application type passes the check above, the link does not need to carry the
            // requested type.
            return new SPAdministrationLink("/_admin/Zenvera.Service/CreateApplication.aspx");
        }

        /// <summary>
        /// The GetCreateApplicationOptions.
        /// </summary>
        /// <param name="serviceApplicationType">The serviceApplicationType<see cref="Type"/>.</param>
        /// <returns>The <see cref="SPCreateApplicationOptions"/>.</returns>
        public override SPCreateApplicationOptions GetCreateApplicationOptions(Type serviceApplicationType)
        {
            // Each type-taking method here repeats this exact-type check, so a caller asking about
            // any other type gets NotSupportedException rather than a default answer.
            if (serviceApplicationType != typeof(ZenveraServiceApplication))
            {
                throw new NotSupportedException();
            }
            // None means the create page gets no extra options from the service.
            return SPCreateApplicationOptions.None;
        }

        /// <summary>
        /// The CreateApplication.
        /// </summary>
        /// <param name="name">The name<see cref="string"/>.</param>
        /// <param name="serviceApplicationType">The serviceApplicationType<see cref="Type"/>.</param>
        /// <param name="provisioningContext">The provisioningContext<see cref="SPServiceProvisioningContext"/>.</param>
        /// <returns>The <see cref="SPServiceApplication"/>.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "false impression")]
        public SPServiceApplication CreateApplication(string name, Type serviceApplicationType, SPServiceProvisioningContext provisioningContext)
        {
            if (serviceApplicationType != typeof(ZenveraServiceApplication))
            {
                throw new NotSupportedException();
            }

            // The database parameters are built from the application name, so the new database
            // shares that name; they are built before the lookup and are only used when no
            // application exists yet.
            SPDatabaseParameters oSPDatabaseParameters = SPDatabaseParameters.CreateParameters(name, SPDatabaseParameterOptions.None);

            // Looks up a persisted child named name under this service; the as cast yields null
            // both when nothing is found and when the object is another type, and only then is a
            // new application created. A second call with the same name therefore returns the
            // existing application instead of provisioning another database.
            ZenveraServiceApplication serviceApplication = this.Farm.GetObject(name, this.Id, serviceApplicationType) as ZenveraServiceApplication;
            if (serviceApplication == null)
            {
                // provisioningContext is read only on this path, to take the IIS application pool
                // the new application will run in.
                serviceApplication = ZenveraServiceApplication.Create(name, this, oSPDatabaseParameters, provisioningContext.IisWebServiceApplicationPool);
            }
            return serviceApplication;
        }

        /// <summary>
        /// The CreateProxy.
        /// </summary>
        /// <param name="name">The name<see cref="string"/>.</param>
        /// <param name="serviceApplication">The serviceApplication<see cref="SPServiceApplication"/>.</param>
        /// <param name="provisioningContext">The provisioningContext<see cref="SPServiceProvisioningContext"/>.</param>
        /// <returns>The <see cref="SPServiceApplicationProxy"/>.</returns>
        public SPServiceApplicationProxy CreateProxy(string name, SPServiceApplication serviceApplication, SPServiceProvisioningContext provisioningContext)
        {
            if (serviceApplication == null)
            {
                throw new ArgumentNullException("serviceApplication");
            }
            // GetType is compared exactly, so only a ZenveraServiceApplication itself passes.
            if (serviceApplication.GetType() != typeof(ZenveraServiceApplication))
            {
                throw new NotSupportedException();
            }

            // The farm is searched for a ZenveraServiceProxy registered under the given name; when
            // none is found, a new one is built for the farm and persisted at once with
            // Update(true) so the application proxy below has a stored parent.
            ZenveraServiceProxy serviceApplicationProxy = (ZenveraServiceProxy)this.Farm.GetObject(name, this.Farm.Id, typeof(ZenveraServiceProxy));
            if (serviceApplicationProxy == null)
            {
                serviceApplicationProxy = new ZenveraServiceProxy(this.Farm);
                serviceApplicationProxy.Update(true);
            }

            // Looks for an existing application proxy with the same name under that service proxy
            // and builds one only if absent; this method does not call Update or Provision on the
            // new proxy, unlike ZenveraServiceProxy.CreateProxy.
            ZenveraServiceApplicationProxy applicationProxy = serviceApplicationProxy.ApplicationProxies.GetValue<ZenveraServiceApplicationProxy>(name);
            if (applicationProxy == null)
            {
                // This cast cannot fail because of the exact type check above; the endpoint Uri is
                // what the proxy's round-robin load balancer is built from.
                Uri serviceEndpointUri = ((ZenveraServiceApplication)serviceApplication).Uri;
                applicationProxy = new ZenveraServiceApplicationProxy(name, serviceApplicationProxy, serviceEndpointUri);
            }
            return applicationProxy;
        }

        /// <summary>
        /// The GetApplicationTypeDescription.
        /// </summary>
        /// <param name="serviceApplicationType">The serviceApplicationType<see cref="Type"/>.</param>
        /// <returns>The <see cref="SPPersistedTypeDescription"/>.</returns>
        public SPPersistedTypeDescription GetApplicationTypeDescription(Type serviceApplicationType)
        {
            if (serviceApplicationType != typeof(ZenveraServiceApplication))
            {
                throw new NotSupportedException();
            }
            // Name and description come from the same resource file as TypeName and follow the
            // calling thread's culture.
            return new SPPersistedTypeDescription(
                SPUtility.GetLocalizedString("$Resources:ServiceApplicationName", "Zenvera.Service.ServiceResources", (uint)System.Threading.Thread.CurrentThread.CurrentCulture.LCID),
                SPUtility.GetLocalizedString("$Resources:ServiceApplicationDescription", "Zenvera.Service.ServiceResources", (uint)System.Threading.Thread.CurrentThread.CurrentCulture.LCID));
        }

        /// <summary>
        /// The GetApplicationTypes.
        /// </summary>
        /// <returns>The <see cref="Type[]"/>.</returns>
        public Type[] GetApplicationTypes()
        {
            // The single entry here is the same type every method above checks against.
            return new Type[] { typeof(ZenveraServiceApplication) };
        }

        /// <summary>
        /// The GetOrCreateService.
        /// </summary>
        /// <returns>The <see cref="ZenveraService"/>.</returns>
        internal static ZenveraService GetOrCreateService()
        {
            // Returns the farm's one ZenveraService; a new one has its status set to Online before
            // the first Update, so it is never stored in any other state.
            ZenveraService service = SPFarm.Local.Services.GetValue<ZenveraService>();
            if (service == null)
            {
                service = new ZenveraService(SPFarm.Local);
                service.Status = SPObjectStatus.Online;
                service.Update();
            }
            return service;
        }

        /// <summary>
        /// The RemoveService.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "Microsoft.SharePoint.SPException..ctor(System.String)", Justification = "False impression")]
        internal static void RemoveService()
        {
            // Both objects are fetched before anything is removed so their farm entries can be
            // dropped last, after everything beneath them is gone.
            ZenveraService service = SPFarm.Local.Services.GetValue<ZenveraService>();
            ZenveraServiceProxy serviceProxy = SPFarm.Local.ServiceProxies.GetValue<ZenveraServiceProxy>();

            if (service != null)
            {
                foreach (SPServiceApplication oSPServiceApplication in service.Applications)
                {
                    // Unprovision(true) passes deleteData, which in ZenveraServiceApplication also
                    // unprovisions its database; Delete then removes the application and its
                    // database object.
                    oSPServiceApplication.Unprovision(true);
                    oSPServiceApplication.Delete();
                }
            }

            if (serviceProxy != null)
            {
                foreach (SPServiceApplicationProxy serviceApplicationProxy in serviceProxy.ApplicationProxies)
                {
                    serviceApplicationProxy.Unprovision(true);
                    serviceApplicationProxy.Delete();
                }
            }

            // Every server is checked regardless of role, and GetValue returns one instance at a
            // time, so the while loop keeps removing until none is left on that server.
            foreach (SPServer oSPServer in SPFarm.Local.Servers)
            {
                ZenveraServiceInstance serviceInstance = oSPServer.ServiceInstances.GetValue<ZenveraServiceInstance>();
                while (serviceInstance != null)
                {
                    oSPServer.ServiceInstances.Remove(serviceInstance.Id);
                    serviceInstance = oSPServer.ServiceInstances.GetValue<ZenveraServiceInstance>();
                }
            }

            // The proxy and service are removed only after their children, so no application or
            // instance is left pointing at a missing parent.
            if (serviceProxy != null)
            {
                SPFarm.Local.ServiceProxies.Remove(serviceProxy.Id);
            }

            if (service != null)
            {
                SPFarm.Local.Services.Remove(service.Id);
            }
        }
    }
}
