/*
 * Tests the static helpers that read, write and validate active-active priority lists in
 * application configuration. The load test reads a Server reader list already in configuration,
 * then saves a new one and reads it back. It then reads a Peer list that is absent. The validation
 * test pairs Peer and Server lists, empty and filled, with cluster sizes 0 and 2.
 */
using System;
using System.Configuration;
using Solrovia.Emcs.MessageBus.ActiveActive;
using Solrovia.Messaging;
using Xunit;

namespace Solrovia.Server.ActiveActive.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void LoadsASavedListOverTheSectionWithNormalisedAddresses()
        {
            // This passes only if the test configuration already holds a Server reader list
            // matching this string.
            Assert.Equal("127.0.0.1:9101:2;otherhost:9102:1",
                Utilities.LoadFromConfiguration(ActiveActiveClass.Server, NodeType.Reader).ToConfigurationString());

            Utilities.SaveIntoConfiguration(ActiveActivePriorityList.CreateFromDynamicConfigurationString(
                Environment.MachineName + ":9201:0;otherhost:9202:1", ActiveActiveClass.Server, NodeType.Reader));
            Assert.Equal("127.0.0.1:9201:0;otherhost:9202:1",
                Utilities.LoadFromConfiguration(ActiveActiveClass.Server, NodeType.Reader).ToConfigurationString());

            // Peer readers have no entry, so loading yields an empty list that still carries the
            // class and node type it was asked for.
            var none = Utilities.LoadFromConfiguration(ActiveActiveClass.Peer, NodeType.Reader);
            Assert.Empty(none);
            Assert.Equal(ActiveActiveClass.Peer, none.Class);
            Assert.Equal(NodeType.Reader, none.NodeType);
        }

        [Fact]
        public void ValidatesPriorityListsPerCluster()
        {
            var emptyPeer = new ActiveActivePriorityList(ActiveActiveClass.Peer, NodeType.Writer);
            var peer = ActiveActivePriorityList.CreateFromDynamicConfigurationString("otherhost:9301:0",
                ActiveActiveClass.Peer, NodeType.Writer);
            var emptyServer = new ActiveActivePriorityList(ActiveActiveClass.Server, NodeType.Writer);
            var server = ActiveActivePriorityList.CreateFromDynamicConfigurationString("otherhost:9301:0",
                ActiveActiveClass.Server, NodeType.Writer);

            // In these cases a Peer list passes with entries at size 0 and fails when empty. A
            // Server list passes when empty at size 0 or filled at size 2, and fails in the other
            // two pairings.
            Utilities.ValidatePriorityListForCluster(peer, 0);
            Utilities.ValidatePriorityListForCluster(emptyServer, 0);
            Utilities.ValidatePriorityListForCluster(server, 2);
            Assert.Throws<ConfigurationErrorsException>(() => Utilities.ValidatePriorityListForCluster(emptyPeer, 0));
            Assert.Throws<ConfigurationErrorsException>(() => Utilities.ValidatePriorityListForCluster(server, 0));
            Assert.Throws<ConfigurationErrorsException>(() => Utilities.ValidatePriorityListForCluster(emptyServer, 2));
        }
    }
}
