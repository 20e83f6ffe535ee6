/*
 * Internal side of prioritisation, handed to the active-active proxy by WcfClientActiveActive: it
 * reads the current ordered state list and reports whether a given component last succeeded or
 * failed.
 */
using Solrovia.Emcs.MessageBus.ActiveActive;
using Solrovia.Emcs.MessageBus;

namespace Solrovia.Server.ActiveActive
{
    public interface IPrioritiserInternal
    {
        ActiveActiveComponentStateList GetActualPriorityList();

        void NotifyComponentLatestStatus(ActiveActiveComponent component, bool status);
    }
}
