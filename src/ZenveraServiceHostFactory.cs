namespace Zenvera.Service
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using System.ServiceModel;
    using System.ServiceModel.Activation;
    using Microsoft.SharePoint;

    /// <summary>
    /// Defines ZenveraServiceHostFactory.
    /// </summary>
    [Guid("093e72a6-525e-47c4-877b-c8fc8bb33a0a")]
    [SuppressMessage("Microsoft.Interoperability", "CA1405:ComVisibleTypeBaseTypesShouldBeComVisible", Justification = "Service Host Factory")]
    internal sealed class ZenveraServiceHostFactory : ServiceHostFactory
    {
        /// <summary>
        /// The CreateServiceHost.
        /// </summary>
        /// <param name="constructorString">The constructorString<see cref="string"/>.</param>
        /// <param name="baseAddresses">The baseAddresses<see cref="Uri[]"/>.</param>
        /// <returns>The <see cref="ServiceHostBase"/>.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "False impression")]
        public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
        {
            // The standard WCF host is built first, then configured for claims authentication
            // before it is returned to the runtime. The host is made from the service type the
            // string names; Mono does not implement the base method that takes the string.
            ServiceHostBase host = this.CreateServiceHost(Type.GetType(constructorString, true), baseAddresses);
            SPServiceHostOperations.Configure(host, SPServiceAuthenticationMode.Claims);
            return host;
        }
    }
}
