/*
 * Provides the farm-level service proxy that creates ZenveraServiceApplicationProxy objects for a
 * given service application endpoint and describes that proxy type to administration pages.
 * GetOrCreateServiceProxy returns the single farm instance, creating it Online when missing.
 * CreateProxy builds a new application proxy for the supplied Uri, stores it and provisions it,
 * which also provisions its round-robin load balancer. The SupportedServiceApplication attribute
 * carries the same class id and version as ZenveraServiceApplication.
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
    /// Defines ZenveraServiceProxy.
    /// </summary>
    [Guid("7dfbbdb8-cb80-40e8-b043-b669c9588948")]
    [SupportedServiceApplication("a332e68f-e9c9-4bfb-a09a-55741919819e", "1.0.0.0", typeof(ZenveraServiceApplicationProxy))]
    internal sealed class ZenveraServiceProxy : SPIisWebServiceProxy, IServiceProxyAdministration
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ZenveraServiceProxy"/> class.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public ZenveraServiceProxy() : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZenveraServiceProxy"/> class.
        /// </summary>
        /// <param name="farm">The farm<see cref="SPFarm"/>.</param>
        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "Ok")]
        internal ZenveraServiceProxy(SPFarm farm) : base(farm)
        {
        }

        /// <summary>
        /// The CreateProxy.
        /// </summary>
        /// <param name="serviceApplicationProxyType">The serviceApplicationProxyType<see cref="Type"/>.</param>
        /// <param name="name">The name<see cref="string"/>.</param>
        /// <param name="serviceApplicationUri">The serviceApplicationUri<see cref="Uri"/>.</param>
        /// <param name="provisioningContext">The provisioningContext<see cref="SPServiceProvisioningContext"/>.</param>
        /// <returns>The <see cref="SPServiceApplicationProxy"/>.</returns>

        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "ok")]
        public SPServiceApplicationProxy CreateProxy(Type serviceApplicationProxyType, string name, Uri serviceApplicationUri, SPServiceProvisioningContext provisioningContext)
        {
            // Only the exact ZenveraServiceApplicationProxy type is accepted; any other type
            // throws NotSupportedException.
            if (serviceApplicationProxyType != typeof(ZenveraServiceApplicationProxy))
            {
                throw new NotSupportedException();
            }
            // No lookup by name is made, so every call builds and stores a new application proxy
            // for the given Uri.
            ZenveraServiceApplicationProxy proxy = new ZenveraServiceApplicationProxy(name, this, serviceApplicationUri);
            // Update comes before Provision so the proxy is in the configuration store when its
            // Provision runs, which provisions the load balancer before the base class.
            proxy.Update();
            proxy.Provision();
            return proxy;
        }

        /// <summary>
        /// The GetProxyTypeDescription.
        /// </summary>
        /// <param name="serviceApplicationProxyType">The serviceApplicationProxyType<see cref="Type"/>.</param>
        /// <returns>The <see cref="SPPersistedTypeDescription"/>.</returns>
        public SPPersistedTypeDescription GetProxyTypeDescription(Type serviceApplicationProxyType)
        {
            if (serviceApplicationProxyType != typeof(ZenveraServiceApplicationProxy))
            {
                throw new NotSupportedException();
            }

            // The description reuses the ServiceApplicationDescription resource, the same text
            // ZenveraService.GetApplicationTypeDescription returns.
            return new SPPersistedTypeDescription(
                SPUtility.GetLocalizedString("$Resources:ServiceApplicationProxyName", "Zenvera.Service.ServiceResources", (uint)System.Threading.Thread.CurrentThread.CurrentCulture.LCID),
                SPUtility.GetLocalizedString("$Resources:ServiceApplicationDescription", "Zenvera.Service.ServiceResources", (uint)System.Threading.Thread.CurrentThread.CurrentCulture.LCID));
        }

        /// <summary>
        /// The GetProxyTypes.
        /// </summary>
        /// <returns>The <see cref="Type[]"/>.</returns>
        public Type[] GetProxyTypes()
        {
            // The single entry here matches the type CreateProxy and GetProxyTypeDescription
            // accept.
            return new Type[] { typeof(ZenveraServiceApplicationProxy) };
        }

        /// <summary>
        /// The GetOrCreateServiceProxy.
        /// </summary>
        /// <returns>The <see cref="ZenveraServiceProxy"/>.</returns>
        internal static ZenveraServiceProxy GetOrCreateServiceProxy()
        {
            // Returns the farm's one ZenveraServiceProxy; a new one is set Online before its first
            // Update, so it is stored in that state.
            ZenveraServiceProxy proxy = SPFarm.Local.ServiceProxies.GetValue<ZenveraServiceProxy>();
            if (proxy == null)
            {
                proxy = new ZenveraServiceProxy(SPFarm.Local);
                proxy.Status = SPObjectStatus.Online;
                proxy.Update();
            }
            return proxy;
        }

    }
}
