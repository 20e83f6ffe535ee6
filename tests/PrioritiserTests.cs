using System.Linq;
using Solrovia.Emcs.MessageBus;
using Solrovia.Emcs.MessageBus.ActiveActive;
using Xunit;

namespace Solrovia.Server.ActiveActive.Tests
{
    public class PrioritiserTests : WcfTestBase
    {
        [Fact]
        public void RanksTheListAndPingsEachComponent()
        {
            int first = FreePort(), second = FreePort(), dead = FreePort();
            var service = new PingComponent(30);
            Host(service, first);
            Host(new PingComponent(30), second);
            long hash = service.Ping(new BaseLogicalAddress("test")).Hash;

            var prioritiser = Start(ActiveActiveClass.Server, null, dead, second, first);
            WaitFor(() => prioritiser.GetActualPriorityList().ComponentStates.Count(s => s.IsActive) == 2);

            var states = prioritiser.GetActualPriorityList().ComponentStates;
            Assert.Equal(new[] { dead, second, first }, states.Select(s => s.Component.Port));
            Assert.Equal(new[] { 0, 1, 2 }, states.Select(s => s.ActualPriority));
            Assert.Equal(new[] { FailoverServerStatus.Unavailable, FailoverServerStatus.Active, FailoverServerStatus.Active },
                states.Select(s => s.Status).ToArray());
            Assert.Equal(new[] { 0L, hash, hash }, states.Select(s => s.Hash));
            Assert.Equal(second, prioritiser.TopPriorityComponent.Component.Port);
        }
    }
}
