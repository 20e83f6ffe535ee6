/*
 * Implements both prioritiser interfaces without doing any prioritising. Only NodeType returns a
 * value. Port, TopPriorityComponent, SetPriorityList, SetPingFrequency, GetActualPriorityList and
 * NotifyComponentLatestStatus throw NotImplementedException, so a
 * TypedDynamicProxyClientActiveActive given this object fails on its first call. Dispose does
 * nothing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Solrovia.Emcs.MessageBus.ActiveActive;
using Solrovia.Messaging;

namespace Solrovia.Server.ActiveActive
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
    public class DummyPrioritiser : IPrioritiser, IPrioritiserInternal
    {
        public DummyPrioritiser(NodeType componentType)
        {
            NodeType = componentType;
        }

        public NodeType NodeType { get; private set; }

        public static int Port
        {
            get { throw new NotImplementedException(); }
        }

        public ActiveActiveComponentState TopPriorityComponent
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public void SetPriorityList(ActiveActivePriorityList priorityList)
        {
            throw new NotImplementedException();
        }

        public void SetPingFrequency(int secs)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The empty accessors accept subscriptions and discard them, so handlers are never invoked
        /// and unsubscribing never fails.
        /// </summary>
        public event EventHandler<string[]> CallbacksFailed
        {
            add { }
            remove { }
        }

        [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
        public void Dispose()
        {
        }

        public event EventHandler<ActiveActiveComponentStateChangedEventArgs> ActiveActiveComponentChanged
        {
            add { }
            remove { }
        }

        public ActiveActiveComponentStateList GetActualPriorityList()
        {
            throw new NotImplementedException();
        }

        public void NotifyComponentLatestStatus(ActiveActiveComponent component, bool status)
        {
            throw new NotImplementedException();
        }
    }
}
