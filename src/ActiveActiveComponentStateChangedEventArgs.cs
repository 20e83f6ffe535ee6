/*
 * Holds the top-priority component state from before and after a change, as raised by
 * Prioritiser's onActiveComponentChanged. Either side may be empty, which Prioritiser logs as
 * "empty".
 */
using System;
using Solrovia.Emcs.MessageBus.ActiveActive;

namespace Solrovia.Server.ActiveActive
{
    public class ActiveActiveComponentStateChangedEventArgs : EventArgs
    {
        public ActiveActiveComponentStateChangedEventArgs(
            ActiveActiveComponentState oldActiveComponentState, ActiveActiveComponentState newActiveActiveComponentState)
        {
            OldActiveComponentState = oldActiveComponentState;
            NewActiveComponentState = newActiveActiveComponentState;
        }

        public ActiveActiveComponentState OldActiveComponentState { get; private set; }

        public ActiveActiveComponentState NewActiveComponentState { get; private set; }
    }
}
