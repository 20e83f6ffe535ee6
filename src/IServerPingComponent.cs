/*
 * Server-side ping contract that announces a dormant client by its address and accepts reports of
 * failed callbacks.
 */
using System;
using Solrovia.Emcs.MessageBus;

namespace Solrovia.Server.ActiveActive
{
    // Declares the server event used to notify the IPingManager that the specified
    // client has become dormant.
    public interface IServerPingComponent
    {
        event EventHandler<BaseLogicalAddress> ClientInactive;

        /// <summary>
        /// Identifies the failure by the component's address and the callback's name.
        /// </summary>
        void NotifyCallbackFailed(BaseLogicalAddress componentAddress, string callback);
    }
}
