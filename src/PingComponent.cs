/*
 * Runs on each component as a single-instance WCF service that answers Prioritiser pings and
 * tracks who pings it. Every Ping restarts a one-shot timer keyed by the caller's address, so a
 * caller that stops pinging for clientInactivityTimeout seconds raises ClientInactive. Failed
 * callbacks recorded through NotifyCallbackFailed are kept per caller and returned with that
 * caller's next ping, then cleared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Solrovia.Diagnostics;
using Solrovia.Emcs.MessageBus;

namespace Solrovia.Server.ActiveActive
{
    /// <summary>
    /// WCF sends calls to this one instance one at a time.
    /// </summary>
    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Single,
        IncludeExceptionDetailInFaults = true
    )]
    public class PingComponent : IPingComponent, IServerPingComponent, IDisposable
    {
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private static readonly SolroviaLogger log = SolroviaLogger.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly int clientInactivityTimeout;
        /// <summary>
        /// Static, so every instance in the process reports the same value. It is set from the
        /// clock at the first construction.
        /// </summary>
        private static long hashCode;
        private readonly IDictionary< BaseLogicalAddress, Timer > timers =
            new Dictionary<BaseLogicalAddress, Timer>();
        private readonly IDictionary<BaseLogicalAddress, HashSet<string>> failedCallbacks =
            new Dictionary<BaseLogicalAddress, HashSet<string>>();
        private readonly object failedCallbacksLock = new object(); 

        public PingComponent(int clientInactivityTimeout)
        {
            this.clientInactivityTimeout = clientInactivityTimeout;
            if (hashCode == 0)
            {
                var now = DateTime.Now;
                // The milliseconds elapsed in the current hour, from 0 to 3599999. Example: minute
                // 5, second 7 and millisecond 250 give 300000 + 7000 + 250 = 307250.
                hashCode = now.Minute*60000 + now.Second*1000 + now.Millisecond;
            }
        }

        public virtual ComponentPingState Ping(BaseLogicalAddress componentAddress)
        {
            {
                Timer timer;
                if (timers.TryGetValue(componentAddress, out timer))
                    timer.Dispose();

                // The due time converts seconds to milliseconds, and an infinite period turns off
                // repetition. The timer therefore fires once unless the next ping replaces it.
                // Example: a timeout of 30 fires 30000 ms after the last ping.
                timers[componentAddress] = new Timer(timerCallback, componentAddress, clientInactivityTimeout * 1000, Timeout.Infinite);
            }

            var result = new ComponentPingState(FailoverServerStatus.Active, hashCode);
            lock (failedCallbacksLock)
            {
                HashSet< string > callbacks;
                if (failedCallbacks.TryGetValue(componentAddress, out callbacks))
                    result.FailedCallbacks = callbacks.ToArray();

                failedCallbacks.Remove(componentAddress);
            }

            return result;
        }

        public event EventHandler< BaseLogicalAddress > ClientInactive;

        public void NotifyCallbackFailed(BaseLogicalAddress componentAddress, string callback)
        {
            lock (failedCallbacksLock)
            {
                HashSet<string> callbacks;
                if (!failedCallbacks.TryGetValue(componentAddress, out callbacks))
                {
                    callbacks = new HashSet<string>();
                    failedCallbacks[componentAddress] = callbacks;
                }

                // Repeated names for the same caller collapse into one entry in the HashSet.
                callbacks.Add(callback);
            }
        }

        private void timerCallback(object clientAddressObj)
        {
            // With no subscriber, an expired timer has no effect.
            if (ClientInactive != null)
            {
                var clientAddress = (BaseLogicalAddress)clientAddressObj;
                log.WarnFormat("Client {0} inactive for longer than {1} seconds", clientAddress, clientInactivityTimeout);
                ClientInactive(this, clientAddress);
            }
        }

        /// <summary>
        /// Dispose
        /// </summary>
        /// <remarks>
        /// <para>see http://msdn.microsoft.com/en-us/library/b1yfkh5e.aspx for full pattern</para>
        /// </remarks>
        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose(bool disposeManagedResources)
        /// </summary>
        /// <remarks>
        /// <para>see http://msdn.microsoft.com/en-us/library/b1yfkh5e.aspx for full pattern</para>
        /// </remarks>
        protected virtual void Dispose( bool disposing )
        {
            if( !disposing ) return;

            // Timers are disposed only on the managed path; the finalizer path does not touch
            // them.
            foreach (var timer in timers.Values)
                timer.Dispose();
        }

        /// <summary>
        /// PingComponent detructor
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
        ~PingComponent()
        {
            Dispose(false);
            // if you have stand alone unmanaged resources then remove the following line.
            DebuggingAsserter<PingComponent>.DisplayAlertIfDebuggee(this);
        }
    }
}
