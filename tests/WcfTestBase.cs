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
            Prioritiser.Prioritisers.Clear();
        }

        protected static int FreePort()
        {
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
            disposables.Add(service);
            return host;
        }

        protected Prioritiser Start(ActiveActiveClass activeActiveClass, IValidateComponentState validator,
            params int[] portsByPriority)
        {
            var list = new ActiveActivePriorityList(activeActiveClass, NodeType.Writer);
            list.AddRange(portsByPriority.Select((port, priority) =>
                new KeyValuePair<ActiveActiveComponent, int>(new ActiveActiveComponent("127.0.0.1", port), priority)));
            var prioritiser = new Prioritiser(list, validator, 1);
            disposables.Add(prioritiser);
            prioritiser.Start();
            return prioritiser;
        }

        protected static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "condition not met in time");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            disposables.Reverse();
            foreach (var disposable in disposables)
            {
                var host = disposable as ServiceHost;
                if (host != null) host.Abort(); else disposable.Dispose();
            }
        }
    }
}
