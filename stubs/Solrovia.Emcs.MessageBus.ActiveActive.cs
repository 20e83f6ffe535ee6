// Stand-in for the maker's Solrovia.Emcs.MessageBus.ActiveActive library: the active-active
// component, its published state and the configured priority list.
using System.Collections.Generic;
using System.Linq;
using Solrovia.Messaging;
using Solrovia.Server;

namespace Solrovia.Emcs.MessageBus.ActiveActive
{
    public enum ActiveActiveClass
    {
        Peer,
        Server
    }

    public class ActiveActiveComponent
    {
        public ActiveActiveComponent(string address, int port)
        {
            Address = address;
            Port = port;
        }

        public string Address { get; private set; }

        public int Port { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as ActiveActiveComponent;
            return other != null && other.Address == Address && other.Port == Port;
        }

        public override int GetHashCode()
        {
            return (Address == null ? 0 : Address.GetHashCode()) ^ Port;
        }

        public override string ToString()
        {
            return Address + ":" + Port;
        }
    }

    public struct ActiveActiveComponentState
    {
        public ActiveActiveComponentState(ActiveActiveComponent component, long hash, int originalPriority,
            int actualPriority, FailoverServerStatus status, bool validationResult)
            : this()
        {
            Component = component;
            Hash = hash;
            OriginalPriority = originalPriority;
            ActualPriority = actualPriority;
            Status = status;
            ValidationResult = validationResult;
        }

        public ActiveActiveComponent Component { get; private set; }

        public long Hash { get; private set; }

        public int OriginalPriority { get; private set; }

        public int ActualPriority { get; private set; }

        public FailoverServerStatus Status { get; private set; }

        public bool ValidationResult { get; private set; }

        public bool IsEmpty
        {
            get { return Component == null; }
        }

        public bool IsActive
        {
            get { return !IsEmpty && Status == FailoverServerStatus.Active && ValidationResult; }
        }

        public bool IdentityEquals(ActiveActiveComponentState other)
        {
            return Equals(Component, other.Component) && Hash == other.Hash;
        }

        public override string ToString()
        {
            return string.Format("{0} hash={1} priority={2}/{3} status={4} valid={5}", Component, Hash,
                ActualPriority, OriginalPriority, Status, ValidationResult);
        }
    }

    public class ActiveActiveComponentStateList
    {
        public ActiveActiveComponentStateList(ActiveActiveClass activeActiveClass, NodeType nodeType,
            ActiveActiveComponentState[] componentStates)
        {
            Class = activeActiveClass;
            NodeType = nodeType;
            ComponentStates = componentStates;
        }

        public ActiveActiveComponentStateList(ActiveActiveComponentStateList other)
            : this(other.Class, other.NodeType, other.ComponentStates.ToArray())
        {
        }

        public ActiveActiveClass Class { get; private set; }

        public NodeType NodeType { get; private set; }

        public ActiveActiveComponentState[] ComponentStates { get; private set; }

        public ActiveActiveComponentState TopPriorityComponent()
        {
            return ComponentStates.FirstOrDefault(c => c.IsActive);
        }
    }

    /// <summary>
    /// Components with their priorities; a lower priority ranks first.
    /// </summary>
    public class ActiveActivePriorityList : List<KeyValuePair<ActiveActiveComponent, int>>
    {
        public ActiveActivePriorityList(ActiveActiveClass activeActiveClass, NodeType nodeType)
        {
            Class = activeActiveClass;
            NodeType = nodeType;
        }

        public ActiveActiveClass Class { get; private set; }

        public NodeType NodeType { get; private set; }

        public static string ToHeaderConfigurationString(ActiveActiveClass activeActiveClass, NodeType nodeType)
        {
            return "ActiveActive." + activeActiveClass + "." + nodeType;
        }

        /// <summary>
        /// Entries "address:port:priority" separated by ';'.
        /// </summary>
        public string ToConfigurationString()
        {
            return string.Join(";", this.Select(c => c.Key + ":" + c.Value));
        }

        public static ActiveActivePriorityList CreateFromDynamicConfigurationString(string listString,
            ActiveActiveClass activeActiveClass, NodeType nodeType)
        {
            var list = new ActiveActivePriorityList(activeActiveClass, nodeType);
            foreach (var entry in listString.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = entry.Trim().Split(':');
                list.Add(new KeyValuePair<ActiveActiveComponent, int>(
                    new ActiveActiveComponent(parts[0], int.Parse(parts[1])), int.Parse(parts[2])));
            }
            return list;
        }
    }
}
