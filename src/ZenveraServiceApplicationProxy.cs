namespace Zenvera.Service
{
    using System;
    using System.ComponentModel;
    using System.Configuration;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Utilities;

    /// <summary>
    /// Defines ZenveraServiceApplicationProxy.
    /// </summary>
    [Guid("412b16c3-6035-4df3-b241-35c5f7f7c313")]
    [SupportedServiceApplication("a332e68f-e9c9-4bfb-a09a-55741919819e", "1.0.0.0", typeof(ZenveraServiceProxy))]
    [IisWebServiceApplicationProxyBackupBehavior]
    internal sealed class ZenveraServiceApplicationProxy : SPIisWebServiceApplicationProxy
    {
        /// <summary>
        /// Defines the loadBalancer.
        /// </summary>
        [Persisted()]
        private SPServiceLoadBalancer loadBalancer = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="ZenveraServiceApplicationProxy"/> class.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "Ok")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public ZenveraServiceApplicationProxy() : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZenveraServiceApplicationProxy"/> class.
        /// </summary>
        /// <param name="name">The name<see cref="string"/>.</param>
        /// <param name="serviceProxy">The serviceProxy<see cref="ZenveraServiceProxy"/>.</param>
        /// <param name="serviceEndpointUri">The serviceEndpointUri<see cref="Uri"/>.</param>
        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "Ok")]
        internal ZenveraServiceApplicationProxy(string name, ZenveraServiceProxy serviceProxy, Uri serviceEndpointUri)
            : base(name, serviceProxy, serviceEndpointUri)
        {
            // Round-robin balancer over the single endpoint given. It is persisted with the proxy.
            // The parameterless constructor leaves this field null.
            this.loadBalancer = new SPRoundRobinServiceLoadBalancer(serviceEndpointUri);
        }

        /// <summary>
        /// Gets the TypeName.
        /// </summary>
        public override string TypeName
        {
            get
            {
                return SPUtility.GetLocalizedString("$Resources:ServiceApplicationProxyName", "Zenvera.Service.ServiceResources", (uint)System.Threading.Thread.CurrentThread.CurrentCulture.LCID);
            }
        }

        /// <summary>
        /// Gets the Configuration.
        /// </summary>
        public Configuration Configuration
        {
            get
            {
                // Opens the client configuration from the WebClients setup folder on every read;
                // nothing is cached.
                return this.OpenClientConfiguration(SPUtility.GetGenericSetupPath("WebClients\\Zenvera.Service"));
            }
        }

        /// <summary>
        /// Gets the LoadBalancer.
        /// </summary>
        internal SPServiceLoadBalancer LoadBalancer
        {
            get
            {
                return this.loadBalancer;
            }
        }

        /// <summary>
        /// Provisions this instance.
        /// </summary>
        public override void Provision()
        {
            // The balancer is provisioned before the base proxy. Unprovision reverses this,
            // removing the balancer first.
            this.loadBalancer.Provision();
            base.Provision();
        }

        /// <summary>
        /// Unprovisions this instance.
        /// </summary>
        /// <param name="deleteData">The deleteData<see cref="bool"/>.</param>
        public override void Unprovision(bool deleteData)
        {
            this.loadBalancer.Unprovision();
            base.Unprovision(deleteData);
        }
    }
}
