/*
 * Exposes SPItemEventReceiver's protected EnableEventFiring and DisableEventFiring as public
 * methods, letting other code switch item event firing off and on around its own changes.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;


namespace Zenvera.Service.EventReceivers
{
    public class HandleEventFiring : SPItemEventReceiver
    {
        public HandleEventFiring()
        {
            
        }

        public void CustomEnableEventFiring()
        {
            base.EnableEventFiring();
        }

        public void CustomDisableEventFiring()
        {
            base.DisableEventFiring();
        }
    }
}
