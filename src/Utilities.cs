/*
 * Builds the priority list for one component class and node type, preferring a dynamic
 * configuration value over the static ActiveActiveSection, then rewrites every entry's address
 * through the WCF address normaliser while keeping its port and priority. SaveIntoConfiguration
 * writes a list back under the same dynamic key that loading reads first.
 * ValidatePriorityListForCluster enforces per-cluster rules by throwing
 * ConfigurationErrorsException: cluster 0 needs a non-empty peer list and empty lists of any other
 * class, and every other cluster needs a non-empty list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using Solrovia.Messaging;
using Solrovia.Emcs.MessageBus.ActiveActive;
using Solrovia.Server.Configuration;
using WcfLib;

namespace Solrovia.Server.ActiveActive
{
    public static class Utilities
    {
        public static ActiveActivePriorityList LoadFromConfiguration(ActiveActiveClass activeActiveClass, NodeType nodeType)
        {
            ActiveActivePriorityList ret;
            // The key is derived only from class and node type, exactly as SaveIntoConfiguration
            // derives it, so a saved list overrides the static section on the next load.
            string dynamicConfigurationKey = ActiveActivePriorityList.ToHeaderConfigurationString(activeActiveClass, nodeType);
            string modifiedListString = DynamicConfiguration.GetConfigurationValue(dynamicConfigurationKey);

            // A null or empty value means no override has been stored, so the static section is
            // used instead.
            if (!string.IsNullOrEmpty(modifiedListString))
                ret = ActiveActivePriorityList.CreateFromDynamicConfigurationString(modifiedListString, activeActiveClass, nodeType);
            else
                ret = ActiveActiveSection.GetPriorityList(activeActiveClass, nodeType);

            if (ret != null)
            {
                // There are a few possible client-side addresses that can point to the same server, such as machine name as well as localhost.
                // With the aim of exhangeable addresses, we normalise all the addresses into 127.0.0.1.
                for (int i = 0; i < ret.Count; ++i)
                {
                    KeyValuePair<ActiveActiveComponent, int> priorityComponent = ret[i];
                    // KeyValuePair is immutable, so each entry is replaced by a new pair whose
                    // component carries the normalised address and the original port, with the
                    // priority value copied unchanged.
                    ret[i] = new KeyValuePair<ActiveActiveComponent, int>(new ActiveActiveComponent(WcfCommon.NormaliseConfigAddress(priorityComponent.Key.Address, false), priorityComponent.Key.Port), priorityComponent.Value);
                }
            }
            else
            {
                // Neither source produced a list, so callers get a list built only from class and
                // node type instead of null.
                ret = new ActiveActivePriorityList(activeActiveClass, nodeType);
            }
            return ret;
        }

        public static void SaveIntoConfiguration(ActiveActivePriorityList list)
        {
            string dynamicConfigurationKey = ActiveActivePriorityList.ToHeaderConfigurationString(list.Class, list.NodeType);
            string configuredListString = list.ToConfigurationString();

            DynamicConfiguration.SetConfigurationValue(dynamicConfigurationKey, configuredListString);
        }

        /// <summary>
        /// Cluster id 0 is treated as the parent cluster; any other id is a child cluster.
        /// </summary>
        public static void ValidatePriorityListForCluster(ActiveActivePriorityList list, ushort clusterId)
        {
            if (clusterId == 0)
            {
                // AA priority list for the parent cluster
                if (list.Class == ActiveActiveClass.Peer)
                {
                    if (!list.Any())
                        throw new ConfigurationErrorsException("Empty peer AA list for the parent cluster");
                }
                else
                {
                    if (list.Any())
                        throw new ConfigurationErrorsException("Non-empty non-peer AA list for the parent cluster");
                }
            }
            else
            {
                // AA priority list for a child cluster
                if (!list.Any())
                    throw new ConfigurationErrorsException($"Empty {list.Class} AA list for a child cluster={clusterId}");
            }
        }


    }
}
