using Microsoft.SharePoint.Administration;

namespace Zenvera.Service
{
    public sealed class ZenveraServiceClient
    {
        /// <summary>
        /// Returns the first application proxy of type ZenveraServiceApplicationProxy under the
        /// farm's ZenveraServiceProxy, or null when no such proxy is found.
        /// </summary>
        internal static ZenveraServiceApplicationProxy GetProxy()
        {
            ZenveraServiceProxy proxy =
                SPFarm.Local.ServiceProxies.GetValue<ZenveraServiceProxy>();

            ZenveraServiceApplicationProxy applicationProxy = null;
            foreach (SPServiceApplicationProxy spServiceApplicationProxy in proxy.ApplicationProxies)
            {
                ZenveraServiceApplicationProxy appProxy =
                    spServiceApplicationProxy as ZenveraServiceApplicationProxy;
                if (appProxy != null)
                {
                    applicationProxy = appProxy;
                    // Only the first match is used. Any later proxies of the same type are
                    // ignored.
                    break;
                }
            }
            
            return applicationProxy;
        }
    }
}
