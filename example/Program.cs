// Hosts the two components of App.config on this machine, ranks them with a Prioritiser and
// calls them through WcfClientActiveActive, failing over when the top one goes away.
using System;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Solrovia.Emcs.MessageBus.ActiveActive;
using Solrovia.Messaging;
using Solrovia.Server.ActiveActive;
using Solrovia.Server.Configuration;
using WcfLib;

internal static class Program
{
    private static int Main()
    {
        var list = Utilities.LoadFromConfiguration(ActiveActiveClass.Server, NodeType.Writer);
        // Each configured component gets its own opened host, keyed by the component so that the
        // host of the current top can be closed later; all hosts are open before the prioritiser
        // starts.
        var hosts = list.ToDictionary(c => c.Key, c => Host(c.Key));
        // With an AutoResetEvent, each WaitOne below consumes one change of the top component;
        // several changes that arrive before a wait merge into a single signal.
        var changed = new AutoResetEvent(false);

        using (var prioritiser = new Prioritiser(list, null, 1))
        using (var client = new WcfClientActiveActive<IPingComponent>(prioritiser))
        {
            // The handler is subscribed before Start, so the first change, the one that sets the
            // initial top, is not missed.
            prioritiser.ActiveActiveComponentChanged += (sender, e) =>
            {
                Console.WriteLine("Top changed: {0} => {1}", Describe(e.OldActiveComponentState),
                    Describe(e.NewActiveComponentState));
                changed.Set();
            };
            prioritiser.Start();
            // Main returns 1 when either wait sees no change of top within 30 seconds, and returns
            // 0 only after both calls.
            if (!changed.WaitOne(TimeSpan.FromSeconds(30))) return 1;

            foreach (var state in prioritiser.GetActualPriorityList().ComponentStates)
                Console.WriteLine("  {0}", state);
            Console.WriteLine("Top: {0}", prioritiser.TopPriorityComponent.Component);
            Call(client, prioritiser);

            var top = prioritiser.TopPriorityComponent.Component;
            Console.WriteLine("Closing {0}", top);
            // Closing the top component's host makes it stop answering, so the next wait expects
            // the prioritiser to move the top to another component.
            hosts[top].Close();
            if (!changed.WaitOne(TimeSpan.FromSeconds(30))) return 1;
            // Call prints the hash next to the current top, so the output shows which component
            // answered after the failover.
            Call(client, prioritiser);
        }

        foreach (var host in hosts.Values)
            host.Abort();
        return 0;
    }

    private static ServiceHost Host(ActiveActiveComponent component)
    {
        var host = new ServiceHost(new PingComponent(30));
        // Each host has one endpoint on the component's configured address and port, with
        // transport security turned off.
        host.AddServiceEndpoint(typeof(IPingComponent), new NetTcpBinding(SecurityMode.None),
            WcfCommon.FormUri(component.Address, component.Port, typeof(IPingComponent)));
        host.Open();
        return host;
    }

    private static void Call(WcfClientActiveActive<IPingComponent> client, Prioritiser prioritiser)
    {
        var answer = client.ServerProxy.Ping(ComponentIdentification.Current.Address());
        Console.WriteLine("Ping answered with hash {0} while the top is {1}", answer.Hash,
            prioritiser.TopPriorityComponent.Component);
    }

    private static string Describe(ActiveActiveComponentState state)
    {
        // An empty state prints as "none", so an old state that has no component can still be
        // printed.
        return state.IsEmpty ? "none" : state.Component.ToString();
    }
}
