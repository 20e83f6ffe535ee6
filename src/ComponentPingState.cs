/*
 * Carries one ping answer over WCF: the status, the responder's hash, failed callbacks for the
 * caller (null when there are none) and a key/value bag whose keys include the two constants here.
 * Prioritiser reads PrimaryServer from the bag to tell a primary from a standby.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Solrovia.Server.ActiveActive
{
    [DataContract]
    public class ComponentPingState
    {
        public const string APPLICATION_VERSIONS = "ApplicationVersions";
        public const string IS_PRIMARY_SERVER = "PrimaryServer";

        public ComponentPingState(FailoverServerStatus status, long hash)
        {
            Status = status;
            Hash = hash;

            FailedCallbacks = null;
            ComponentSpecificState = new Dictionary<string, object>();
        }

        [DataMember]
        public FailoverServerStatus Status { get; private set; }

        [DataMember]
        public long Hash { get; private set; }

        [DataMember]
        public string[] FailedCallbacks { get; set; }

        [DataMember]
        public IDictionary<string, object> ComponentSpecificState { get; set; }
    }
}
