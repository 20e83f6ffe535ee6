/*
 * Hosts ping services over unsecured net.tcp on loopback, builds priority lists and starts
 * prioritisers for the WCF tests. It tears everything down when xUnit disposes the test class.
 * Everything created goes into one list, which Dispose walks newest first. The static prioritiser
 * registry is cleared for each test, and test parallelism is off for the whole assembly, since
 * tests share that registry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using Solrovia.Emcs.MessageBus.ActiveActive;
using Solrovia.Messaging;
using WcfLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Solrovia.Server.ActiveActive.Tests
{
    /// <summary>
    /// Hosts services on this machine and disposes them, and the prioritisers, after each test.
    /// </summary>
    public abstract class WcfTestBase : IDisposable
    {
        private readonly List<IDisposable> disposables = new List<IDisposable>();

        protected WcfTestBase()
        {
            // xUnit builds a new instance for each test, so this runs before every test and drops
            // prioritisers that earlier tests left registered.
            Prioritiser.Prioritisers.Clear();
        }

        protected static int FreePort()
        {
            // Port 0 makes the OS pick an unused port. The listener is stopped at once so that a
            // host can bind the port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        protected ServiceHost Host(PingComponent service, int port)
        {
            var host = new ServiceHost(service);
            host.AddServiceEndpoint(typeof(IPingComponent), new NetTcpBinding(SecurityMode.None),
                WcfCommon.FormUri("127.0.0.1", port, typeof(IPingComponent)));
            host.Open();
            disposables.Add(host);
            // Dispose walks the list in reverse, so the service is disposed before its host is
            // aborted.
            disposables.Add(service);
            return host;
        }

        /// <summary>
        /// The list of components at 127.0.0.1 with priorities 0, 1, ... in the given order.
        /// </summary>
        protected static ActiveActivePriorityList List(params int[] portsByPriority)
        {
            var list = new ActiveActivePriorityList(ActiveActiveClass.Server, NodeType.Writer);
            // The Select index becomes the priority, so List(5000, 5001) gives port 5000 priority
            // 0 and port 5001 priority 1.
            list.AddRange(portsByPriority.Select((port, priority) =>
                new KeyValuePair<ActiveActiveComponent, int>(new ActiveActiveComponent("127.0.0.1", port), priority)));
            return list;
        }

        protected Prioritiser Start(IValidateComponentState validator, params int[] portsByPriority)
        {
            var prioritiser = new Prioritiser(List(portsByPriority), validator, 1);
            // It is registered for disposal before Start, so an exception from Start still leaves
            // it to be disposed.
            disposables.Add(prioritiser);
            prioritiser.Start();
            return prioritiser;
        }

        /// <summary>
        /// Sets a list that differs from the current one in length, waits until the loop has taken
        /// it, and leaves no ping pass for a minute after that.
        /// </summary>
        protected static void SetListAndStopPinging(Prioritiser prioritiser, ActiveActivePriorityList list)
        {
            // The interval is raised before the list is set, so once the loop picks up the list,
            // no further pass runs for a minute.
            prioritiser.SetPingFrequency(60);
            prioritiser.SetPriorityList(list);
            // Only the length is compared, which is why the new list must differ in length from
            // the current one.
            WaitFor(() => prioritiser.GetActualPriorityList().ComponentStates.Length == list.Count);
        }

        protected static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Fails the test after 30 seconds instead of hanging; the condition is checked
                // about every 50 ms.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "condition not met in time");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // Reversing puts the newest items first, so a prioritiser started after its hosts
            // stops before them.
            disposables.Reverse();
            foreach (var disposable in disposables)
            {
                var host = disposable as ServiceHost;
                // Hosts are aborted rather than closed gracefully, so teardown does not wait on
                // them, including hosts a test has already closed.
                if (host != null) host.Abort(); else disposable.Dispose();
            }
        }
    }
}
