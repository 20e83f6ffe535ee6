/*
 * Every ping reply from this component carries one fixed key/value pair, so a test can read that
 * entry back to tell which hosted instance answered.
 */
using Solrovia.Emcs.MessageBus;

namespace Solrovia.Server.ActiveActive.Tests
{
    /// <summary>
    /// Answers each ping with one more entry in ComponentSpecificState.
    /// </summary>
    public class TaggedPingComponent : PingComponent
    {
        private readonly string key;
        private readonly object value;

        public TaggedPingComponent(string key, object value)
            : base(30)
        {
            this.key = key;
            this.value = value;
        }

        public override ComponentPingState Ping(BaseLogicalAddress componentAddress)
        {
            var state = base.Ping(componentAddress);
            // The indexer assignment overwrites any entry the base ping already put under the same
            // key.
            state.ComponentSpecificState[key] = value;
            return state;
        }
    }
}
