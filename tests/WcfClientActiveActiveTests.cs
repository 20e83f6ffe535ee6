/*
 * Exercises the failover client, which sends each call to a component chosen through the
 * prioritiser. Each test hosts tagged ping services on free local ports and starts a prioritiser
 * over them. It then reads the Name tag back through the client's proxy to see which host
 * answered. The tests cover failover down the list, the case where no component is active, a dummy
 * prioritiser under which the first call throws, and a caller-supplied factory for the underlying
 * clients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Solrovia.Emcs.MessageBus;
using WcfLib;
using Xunit;

namespace Solrovia.Server.ActiveActive.Tests
{
    public class WcfClientActiveActiveTests : WcfTestBase
    {
        private readonly BaseLogicalAddress caller = new BaseLogicalAddress("caller");

        /// <summary>
        /// Each use makes one live call through the proxy, so it can fail over or throw. It returns
        /// the tag added by whichever component answered.
        /// </summary>
        private object NameOfAnswering(WcfClientActiveActive<IPingComponent> client)
        {
            return client.ServerProxy.Ping(caller).ComponentSpecificState["Name"];
        }

        [Fact]
        public void CallsTheTopComponentAndFailsOverDownTheList()
        {
            int first = FreePort(), second = FreePort();
            var firstHost = Host(new TaggedPingComponent("Name", "first"), first);
            var secondHost = Host(new TaggedPingComponent("Name", "second"), second);
            var prioritiser = Start(null, first, second);
            // Waits until both hosts have answered a ping, so the client starts from a known
            // ranking.
            WaitFor(() => prioritiser.GetActualPriorityList().ComponentStates.All(s => s.IsActive));
            // The third port has no host. The longer list makes sure the loop takes the change,
            // and the one-minute interval stops later pings from reshuffling ranks while the hosts
            // are closed.
            SetListAndStopPinging(prioritiser, List(first, second, FreePort()));
            var client = new WcfClientActiveActive<IPingComponent>(prioritiser);
            // No call has been made yet, so the channel is still closed; it opens on the first
            // call.
            Assert.Equal(WcfChannelState.Closed, client.GetChannelState());

            Assert.Equal("first", NameOfAnswering(client));
            Assert.Equal(WcfChannelState.Open, client.GetChannelState());
            firstHost.Close();
            // With the first host gone, the same call moves down to the second.
            Assert.Equal("second", NameOfAnswering(client));
            secondHost.Close();
            // Pinging is paused, so the prioritiser still lists the closed hosts, and the failure
            // is CallFailed rather than NoComponentAvailable.
            Assert.Equal(WcfException.ExceptionCause.CallFailed,
                Assert.Throws<WcfException>(() => NameOfAnswering(client)).Cause);
        }

        [Fact]
        public void RefusesTheCallWhenNoComponentIsActive()
        {
            // Nothing is hosted on this free port, so the prioritiser has no active component to
            // offer.
            var client = new WcfClientActiveActive<IPingComponent>(Start(null, FreePort()));

            Assert.Equal(WcfException.ExceptionCause.NoComponentAvailable,
                Assert.Throws<WcfException>(() => NameOfAnswering(client)).Cause);
        }

        [Fact]
        public void FailsOnTheFirstCallWithADummyPrioritiser()
        {
            var dummy = new DummyPrioritiser(Messaging.NodeType.Reader);
            var client = new WcfClientActiveActive<IPingComponent>(dummy);

            Assert.Equal(Messaging.NodeType.Reader, dummy.NodeType);
            Assert.Throws<NotImplementedException>(() => NameOfAnswering(client));
        }

        [Fact]
        public void MakesTheClientsWithTheGivenCreator()
        {
            int port = FreePort();
            Host(new TaggedPingComponent("Name", "only"), port);
            var prioritiser = Start(null, port);
            // Waits for a top component so that the factory is called against a live host.
            WaitFor(() => prioritiser.TopPriorityComponent.Component != null);
            var created = new List<int>();
            var client = new WcfClientActiveActive<IPingComponent>(prioritiser, (host, serverPort) =>
            {
                created.Add(serverPort);
                return new WcfClientNoDynamicProxy<IPingComponent>(host, serverPort);
            });

            Assert.Equal("only", NameOfAnswering(client));
            // One call led to exactly one client creation, for the hosted port.
            Assert.Equal(new[] { port }, created);
        }
    }
}
