/*
 * Two static SharePoint helpers. One walks every server in the local farm and brings online each
 * service instance whose type name matches the service's full name. The other sets up a caller's
 * trace details and logger once, under a lock the caller supplies.
 */
using Zenvera.Service.Administration;
using Microsoft.SharePoint.Administration;
using System;
using Microsoft.SharePoint;
using Zenvera.Service.Administration.Features;
namespace Zenvera.Service.Helpers
{
    public class ServiceHelpers
    {
        public static void StartServiceOnServer()
        {
            SPServerCollection servers = SPFarm.Local.Servers;
            foreach (SPServer server in servers)
            {
                foreach (SPServiceInstance serviceInstance in server.ServiceInstances)
                {
                    if ((serviceInstance.TypeName == ZenveraServiceApplicationConstants.ServiceFullName) &&
                            (serviceInstance.Status != SPObjectStatus.Online))
                    {
                        serviceInstance.Status = SPObjectStatus.Online;
                        // Instances already Online are skipped, so Update writes back only the
                        // ones whose status was changed here.
                        serviceInstance.Update(true);
                    }
                }
            }
        }

        public static void InitialiseDiagnostics(object o, ref Object _lock, ref TraceDetails traceDetails, ref RAULogger rauLogger)
        {
            // Double-checked: the outer test avoids taking the lock once both values are set, and
            // the inner test stops two threads that both saw null from initialising twice. _lock
            // must be a non-null object shared by every caller.
            if (traceDetails == null || rauLogger == null)
            {
                lock (_lock)
                {
                    if (traceDetails == null || rauLogger == null)
                    {
                        // Both values are passed by ref so Initialise can assign the caller's
                        // fields. o must not be null, and SPContext.Current may be null outside a
                        // web request.
                        Diagnostics.Initialise(ref rauLogger, ref traceDetails, serviceConsts.lfsName,
                            o.GetType(), ZenveraServiceAdministrationEventReceiver.TypeNameToTraceCategory,
                            SPContext.Current);
                    }
                }
            }
        }
    }
}
