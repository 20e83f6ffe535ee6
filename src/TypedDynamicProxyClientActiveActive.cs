/*
 * Sends dynamic interface calls to the highest-ranked active component and falls back down the
 * list when a call fails. Each call reads a fresh list from PrioritiserInternal and keeps only the
 * active entries. The client for the component used last is cached in clientProxy together with
 * that component's state, and is reused while the component still matches and its channel is open.
 * A call that throws is logged and reported, and the next active component is tried. If none
 * succeeds, a WcfException is thrown.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using Solrovia.Diagnostics;
using Solrovia.Emcs.MessageBus.ActiveActive;
using WcfLib;

namespace Solrovia.Server.ActiveActive
{
    public class TypedDynamicProxyClientActiveActive<TDirectInterface> : TypedDynamicProxy
        where TDirectInterface : class
    {
        private static readonly SolroviaLogger log = SolroviaLogger.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private ActiveActiveComponentState currentComponentState;
        private IWcfClient<TDirectInterface> clientProxy;

        [SuppressMessage("Microsoft.Design", "CA1044:PropertiesShouldNotBeWriteOnly")]
        public IPrioritiserInternal PrioritiserInternal { private get; set; }

        /// <summary>
        /// Optional factory that takes an address and a port. When it is null, createClient builds
        /// a plain WcfClient.
        /// </summary>
        public Func< string, int, IWcfClient< TDirectInterface > > WcfClientCreator { private get; set; } 

        public WcfChannelState GetChannelState()
        {
            // Reports Closed when no component has been chosen yet or there is no proxy.
            if (currentComponentState.IsEmpty || clientProxy == null)
                return WcfChannelState.Closed;
            return clientProxy.GetChannelState();
        }

        protected override bool TryInvokeMember(Type interfaceType, string methodName, object[] args, out object result)
        {
            // The method is looked up by name only, so an overloaded method name makes GetMethod
            // throw AmbiguousMatchException.
            var methodInfo = interfaceType.GetMethod(methodName);
            result = null;

            // Active entries are tried in the order of the returned list.
            var componentStates = PrioritiserInternal.GetActualPriorityList().ComponentStates.Where(c => c.IsActive).ToArray();

            // When no entry is active, the call is refused before any client is created.
            if (!componentStates.Any())
            {
                log.ErrorFormat(56, "Failed to call method={0}.{1} - no servers available",
                    interfaceType.Name, methodName);
                throw new WcfException(WcfException.ExceptionCause.NoComponentAvailable);
            }

            bool found = false;
            var channelErrorCause = "";

            foreach (var componentState in componentStates)
            {
                bool channelValid = false;
                // Reusing the proxy requires the same component identity as the cached state and
                // an Open channel. Otherwise the reason is kept for the log line below.
                if (componentState.IdentityEquals(currentComponentState))
                {
                    if (clientProxy != null)
                    {
                        var channelState = clientProxy.GetChannelState();
                        if (channelState == WcfChannelState.Open)
                            channelValid = true;
                        else
                            channelErrorCause = string.Format("client proxy channel is {0}", channelState);
                    }
                    else
                    {
                        channelErrorCause = "client proxy was closed/was not created";
                    }
                }
                else
                {
                    channelErrorCause = string.Format("component to use changed from {0}", currentComponentState);
                }

                if (!channelValid)
                {
                    // Nothing is logged on the very first call, when no component has been chosen
                    // yet.
                    if (!currentComponentState.IsEmpty)
                        log.InfoFormat("Component {0} method={1}.{2} : {3}",
                            componentState.Component,
                            interfaceType.Name, methodName, channelErrorCause);

                    if (clientProxy != null)
                        clientProxy.Dispose();

                    clientProxy = createClient(componentState.Component);

                    currentComponentState = componentState;
                }

                try
                {
                    // Reflection wraps the server's exception in TargetInvocationException, which
                    // is why the log line below unwraps it.
                    result = methodInfo.Invoke(clientProxy.ServerProxy, args);

                    PrioritiserInternal.NotifyComponentLatestStatus(componentState.Component, true);
                    found = true;
                }
                catch (Exception ex)
                {
                    PrioritiserInternal.NotifyComponentLatestStatus(componentState.Component, false);

                    using (SolroviaLogger.DisableLoggingStackForVerboseExceptions())
                    {
                        log.Error(string.Format("Failed to call method={0}.{1} on component={2}",
                            interfaceType.Name, methodName, componentState.Component),
                            ex is TargetInvocationException ? ex.InnerException : ex);
                    }
                }

                // Stops at the first success; result then holds that call's return value.
                if (found)
                    break;
            }

            if (!found)
            {
                using (SolroviaLogger.DisableLoggingStackForVerboseExceptions())
                {
                    log.ErrorFormat("Failed to call method={0}.{1} on all available servers",
                        interfaceType.Name, methodName);
                }

                throw new WcfException(WcfException.ExceptionCause.CallFailed);
            }

            return true;
        }

        private IWcfClient< TDirectInterface > createClient(ActiveActiveComponent component)
        {
            if (WcfClientCreator == null)
                return new WcfClient<TDirectInterface>(component.Address, component.Port);

            return WcfClientCreator(component.Address, component.Port);
        }
    }
}
