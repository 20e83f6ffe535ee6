/*
 * Tests a Prioritiser end to end against real net.tcp ping services on free local ports, and also
 * tests the PingComponent's reports of failed callbacks and inactive callers. Each test hosts
 * PingComponent or TaggedPingComponent instances with the WcfTestBase helpers. It then starts a
 * Prioritiser over ports given in priority order, with an optional validator. Ports with no host
 * stand for dead components. Pings run in the background, so each test polls with WaitFor until
 * the state it wants appears, and only then asserts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Solrovia.Emcs.MessageBus;
using Solrovia.Emcs.MessageBus.ActiveActive;
using Solrovia.Server.Configuration;
using WcfLib;
using Xunit;

namespace Solrovia.Server.ActiveActive.Tests
{
    public class PrioritiserTests : WcfTestBase
    {
        [Fact]
        public void RanksTheListAndPingsEachComponent()
        {
            // The port in dead gets no host, so that component never answers its pings.
            int first = FreePort(), second = FreePort(), dead = FreePort();
            var service = new PingComponent(30);
            Host(service, first);
            Host(new PingComponent(30), second);
            long hash = service.Ping(new BaseLogicalAddress("test")).Hash;

            var prioritiser = Start(null, dead, second, first);
            // The test waits until both live components are active; until then a poll may have
            // reached only one of them.
            WaitFor(() => prioritiser.GetActualPriorityList().ComponentStates.Count(s => s.IsActive) == 2);

            var states = prioritiser.GetActualPriorityList().ComponentStates;
            // The order and the priorities 0, 1, 2 follow the order of the ports given to Start.
            // The top is second even though dead ranks first, because dead is Unavailable with
            // hash 0.
            Assert.Equal(new[] { dead, second, first }, states.Select(s => s.Component.Port));
            Assert.Equal(new[] { 0, 1, 2 }, states.Select(s => s.ActualPriority));
            Assert.Equal(new[] { FailoverServerStatus.Unavailable, FailoverServerStatus.Active, FailoverServerStatus.Active },
                states.Select(s => s.Status).ToArray());
            Assert.Equal(new[] { 0L, hash, hash }, states.Select(s => s.Hash));
            Assert.Equal(second, prioritiser.TopPriorityComponent.Component.Port);
        }

        [Fact]
        public void RaisesActiveActiveComponentChangedOnFailoverAndRecovery()
        {
            int first = FreePort(), second = FreePort();
            var firstHost = Host(new PingComponent(30), first);
            Host(new PingComponent(30), second);
            var prioritiser = Start(null, first, second);
            WaitFor(() => prioritiser.GetActualPriorityList().ComponentStates.All(s => s.IsActive));
            var changes = new ConcurrentQueue<ActiveActiveComponentStateChangedEventArgs>();
            // The handler is subscribed only after both components are active, so the startup
            // changes are not recorded and only the failover and the recovery are.
            prioritiser.ActiveActiveComponentChanged += (sender, e) => changes.Enqueue(e);

            firstHost.Close();
            WaitFor(() => changes.Count == 1);
            // The host is opened again on the same port. The expected pair of changes is first to
            // second and then second back to first, because first has the lower priority.
            Host(new PingComponent(30), first);
            WaitFor(() => changes.Count == 2);

            Assert.Equal(new[] { first, second, second, first },
                changes.SelectMany(e => new[] { e.OldActiveComponentState, e.NewActiveComponentState })
                    .Select(s => s.Component.Port));
        }

        [Fact]
        public void StandbyOrInvalidComponentsAreNotActive()
        {
            int standby = FreePort(), notBool = FreePort(), invalid = FreePort(), primary = FreePort();
            // Four cases: IS_PRIMARY_SERVER set to false, set to a string rather than a bool, a
            // plain PingComponent that the validator refuses, and set to true.
            Host(new TaggedPingComponent(ComponentPingState.IS_PRIMARY_SERVER, false), standby);
            Host(new TaggedPingComponent(ComponentPingState.IS_PRIMARY_SERVER, "yes"), notBool);
            Host(new PingComponent(30), invalid);
            Host(new TaggedPingComponent(ComponentPingState.IS_PRIMARY_SERVER, true), primary);

            var prioritiser = Start(new RefusingValidator(invalid), standby, notBool, invalid, primary);
            // The non-bool value is the only case that leaves a component Unavailable; the test
            // waits for the other three.
            WaitFor(() => prioritiser.GetActualPriorityList().ComponentStates.Count(
                s => s.Status == FailoverServerStatus.Active) == 3);

            var states = prioritiser.GetActualPriorityList().ComponentStates;
            Assert.Equal(new[] { FailoverServerStatus.Active, FailoverServerStatus.Unavailable, FailoverServerStatus.Active,
                FailoverServerStatus.Active }, states.Select(s => s.Status).ToArray());
            // A component that reports false and a component that the validator refuses both keep
            // status Active but are not IsActive, so the last port, primary, becomes the top.
            Assert.Equal(new[] { false, false, false, true }, states.Select(s => s.IsActive));
            Assert.Equal(primary, prioritiser.TopPriorityComponent.Component.Port);
        }

        [Fact]
        public void SetPriorityListMergesSavesAndSetPingFrequencySlowsPings()
        {
            int known = FreePort(), added = FreePort();
            var service = new PingComponent(30);
            Host(service, known);
            Host(new PingComponent(30), added);
            var prioritiser = Start(null, known);
            WaitFor(() => prioritiser.TopPriorityComponent.Component != null);
            Assert.Throws<InvalidOperationException>(() => new Prioritiser(List(added)));

            // The new list puts added ahead of known.
            SetListAndStopPinging(prioritiser, List(added, known));
            Thread.Sleep(2500);

            var states = prioritiser.GetActualPriorityList().ComponentStates;
            // Although a host listens on added, its state stays Unavailable with hash 0 after 2.5
            // seconds. This shows that no pings ran after the list was set, and that known kept
            // the Active state and hash it had before the merge.
            Assert.Equal(new[] { added, known }, states.Select(s => s.Component.Port));
            Assert.Equal(new[] { FailoverServerStatus.Unavailable, FailoverServerStatus.Active }, states.Select(s => s.Status).ToArray());
            Assert.Equal(new[] { 0L, service.Ping(new BaseLogicalAddress("test")).Hash }, states.Select(s => s.Hash));
            // Loading the configuration again returns the new list, which shows that setting a
            // list also saves it.
            Assert.Equal(List(added, known).ToConfigurationString(),
                Utilities.LoadFromConfiguration(ActiveActiveClass.Server, Messaging.NodeType.Writer).ToConfigurationString());
        }

        [Fact]
        public void PassesOnFailedCallbacksOnce()
        {
            int port = FreePort();
            var service = new PingComponent(30);
            Host(service, port);
            var failed = new ConcurrentQueue<string[]>();
            var prioritiser = Start(null, port);
            prioritiser.CallbacksFailed += (sender, callbacks) => failed.Enqueue(callbacks);

            // Two of the three failures name the same callback, so the single event must carry the
            // two distinct names; the order is not checked, because the assertion sorts them
            // first.
            service.NotifyCallbackFailed(ComponentIdentification.Current.Address(), "OnUpdate");
            service.NotifyCallbackFailed(ComponentIdentification.Current.Address(), "OnUpdate");
            service.NotifyCallbackFailed(ComponentIdentification.Current.Address(), "OnClose");
            WaitFor(() => failed.Count == 1);

            Assert.Equal(new[] { "OnClose", "OnUpdate" }, failed.Single().OrderBy(c => c));
            // After the event, a ping reports no failed callbacks, so the reported list was
            // cleared rather than kept.
            Assert.Null(service.Ping(ComponentIdentification.Current.Address()).FailedCallbacks);
        }

        [Fact]
        public void RaisesClientInactiveOnlyWhenPingsStop()
        {
            int port = FreePort();
            var service = new PingComponent(1);
            Host(service, port);
            var inactive = new ConcurrentQueue<BaseLogicalAddress>();
            service.ClientInactive += (sender, address) => inactive.Enqueue(address);
            var caller = new BaseLogicalAddress("caller");

            using (var client = new WcfClient<IPingComponent>("127.0.0.1", port))
            {
                // Ten pings 200 ms apart, about 2 seconds of steady use, must not raise
                // ClientInactive; the one event is expected only after the pings stop.
                for (int i = 0; i < 10; i++)
                {
                    client.ServerProxy.Ping(caller);
                    Thread.Sleep(200);
                }
            }
            Assert.Empty(inactive);

            WaitFor(() => inactive.Count == 1);
            Assert.Equal(caller, inactive.Single());
        }

        private class RefusingValidator : IValidateComponentState
        {
            private readonly int refusedPort;

            public RefusingValidator(int refusedPort)
            {
                this.refusedPort = refusedPort;
            }

            public ComponentValidationResult Validate(ActiveActiveComponent component,
                IDictionary<string, object> componentSpecificState)
            {
                // Refuses only the component on refusedPort and accepts every other component.
                return component.Port == refusedPort ? ComponentValidationResult.Error : ComponentValidationResult.Ok;
            }
        }
    }
}
