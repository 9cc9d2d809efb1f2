namespace Zenvera.Service
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using Microsoft.SharePoint.Administration;

    /// <summary>
    /// Defines ZenveraServiceInstance.
    /// </summary>
    [Guid("019be6bb-f460-4eac-b343-eb0a135a4abb")]
    internal sealed class ZenveraServiceInstance : SPIisWebServiceInstance
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ZenveraServiceInstance"/> class.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public ZenveraServiceInstance() : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZenveraServiceInstance"/> class.
        /// </summary>
        /// <param name="server">The server<see cref="SPServer"/>.</param>
        /// <param name="service">The service<see cref="ZenveraService"/>.</param>
        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "Ok")]
        internal ZenveraServiceInstance(SPServer server, ZenveraService service) : base(server, service)
        {
        }

        /// <summary>
        /// Gets the ManageLink.
        /// </summary>
        public override SPActionLink ManageLink
        {
            get
            {
                // Every server's instance links to the same management page.
                return new SPActionLink("/_admin/Zenvera.Service/ManageService.aspx");
            }
        }

        /// <summary>
        /// The CreateServiceInstances.
        /// </summary>
        /// <param name="service">The service<see cref="ZenveraService"/>.</param>
        internal static void CreateServiceInstances(ZenveraService service)
        {
            if (service == null)
            {
                throw new ArgumentNullException("service");
            }
            // Only Application, SingleServer and WebFrontEnd servers get an instance; other roles
            // are skipped. An existing instance is reused, so repeated runs add no duplicates. New
            // instances are saved but not started here.
            foreach (SPServer oSPServer in SPFarm.Local.Servers)
            {
                if (oSPServer.Role == SPServerRole.Application || oSPServer.Role == SPServerRole.SingleServer || oSPServer.Role == SPServerRole.WebFrontEnd)
                {
                    ZenveraServiceInstance serviceInstance = oSPServer.ServiceInstances.GetValue<ZenveraServiceInstance>();
                    if (serviceInstance == null)
                    {
                        serviceInstance = new ZenveraServiceInstance(oSPServer, service);
                        serviceInstance.Update();
                    }
                }
            }
        }
    }
}
