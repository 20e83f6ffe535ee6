// Stand-in for the maker's Solrovia.Server.Configuration library: run-time configuration, the
// activeActive section of the application configuration file and this process's identity.
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Diagnostics;
using Solrovia.Emcs.MessageBus;
using Solrovia.Emcs.MessageBus.ActiveActive;
using Solrovia.Messaging;

namespace Solrovia.Server.Configuration
{
    /// <summary>
    /// The process-wide values of configuration changed at run time.
    /// </summary>
    public static class DynamicConfiguration
    {
        private static readonly ConcurrentDictionary<string, string> values = new ConcurrentDictionary<string, string>();

        public static string GetConfigurationValue(string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : null;
        }

        public static void SetConfigurationValue(string key, string value)
        {
            values[key] = value;
        }
    }

    /// <summary>
    /// &lt;activeActive&gt;&lt;add key="ActiveActive.Class.NodeType" value="address:port:priority;..." /&gt;&lt;/activeActive&gt;
    /// </summary>
    public class ActiveActiveSection : ConfigurationSection
    {
        [ConfigurationProperty("", IsDefaultCollection = true)]
        public KeyValueConfigurationCollection PriorityLists
        {
            get { return (KeyValueConfigurationCollection)base[""]; }
        }

        public static ActiveActivePriorityList GetPriorityList(ActiveActiveClass activeActiveClass, NodeType nodeType)
        {
            var section = ConfigurationManager.GetSection("activeActive") as ActiveActiveSection;
            var entry = section == null ? null
                : section.PriorityLists[ActiveActivePriorityList.ToHeaderConfigurationString(activeActiveClass, nodeType)];
            return entry == null ? null
                : ActiveActivePriorityList.CreateFromDynamicConfigurationString(entry.Value, activeActiveClass, nodeType);
        }
    }

    public class ComponentIdentification
    {
        private static readonly ComponentIdentification current = new ComponentIdentification(
            new BaseLogicalAddress(Environment.MachineName + "/" + Process.GetCurrentProcess().Id));
        private readonly BaseLogicalAddress address;

        private ComponentIdentification(BaseLogicalAddress address)
        {
            this.address = address;
        }

        public static ComponentIdentification Current
        {
            get { return current; }
        }

        public BaseLogicalAddress Address()
        {
            return address;
        }
    }
}
