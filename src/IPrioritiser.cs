/*
 * Public contract of a prioritiser for one node type: it accepts a priority list and ping
 * frequency, exposes the current top-priority component state, raises an event when a component's
 * state changes and is disposable.
 */
using System;
using Solrovia.Emcs.MessageBus.ActiveActive;
using Solrovia.Emcs.MessageBus;
using Solrovia.Messaging;

namespace Solrovia.Server.ActiveActive
{
    public interface IPrioritiser : IDisposable
    {
        NodeType NodeType { get; }

        /// <summary>
        /// Reflects the current state of the top-priority component, not just the configured list
        /// order.
        /// </summary>
        ActiveActiveComponentState TopPriorityComponent { get; }

        void SetPriorityList(ActiveActivePriorityList priorityList);

        void SetPingFrequency(int secs);

        event EventHandler<ActiveActiveComponentStateChangedEventArgs> ActiveActiveComponentChanged;
        event EventHandler<string[]> CallbacksFailed; // Not implemented in the Writer - the Writer's pinging out to other Writers resides in the parent cluster and has no callbacks (a clunky design, though).
    }
}
