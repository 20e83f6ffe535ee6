/*
 * Keeps one ranked view of a set of redundant components per class and node type, and refreshes it
 * on a background processing loop. The constructor builds the first component list. After that,
 * SetPriorityList stores a new list and signals newPriorityListSet, and Process either rebuilds
 * the components from it or, when the wait times out after pingFrequency milliseconds, pings every
 * component. Each ping records status, hash and a primary/standby validation in ComponentData, and
 * updateActualList then publishes a new ActiveActiveComponentStateList that readers fetch through
 * GetActualPriorityList. A change of the top entry raises ActiveActiveComponentChanged, and failed
 * callbacks reported by a pinged component are passed on through CallbacksFailed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Solrovia.Diagnostics;
using Solrovia.Emcs.MessageBus.ActiveActive;
using Solrovia.Server.Configuration;
using Solrovia.Threading;
using WcfLib;

namespace Solrovia.Server.ActiveActive
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
    public class Prioritiser : ProcessorBase, IPrioritiser, IPrioritiserInternal, IDisposable
    {
        private static readonly SolroviaLogger log = SolroviaLogger.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Process-wide registry of the class and node type pairs that already have a Prioritiser.
        /// The constructor adds to it under prioritisersLock and refuses a pair that is already
        /// there.
        /// </summary>
        internal static readonly HashSet<Tuple< ActiveActiveClass, Messaging.NodeType >> Prioritisers =
            new HashSet< Tuple< ActiveActiveClass, Messaging.NodeType >>();

        private readonly IValidateComponentState validateComponentState;
        /// <summary>
        /// Signalled by SetPriorityList. It is the only handle BuildWaitHandles returns, so Process
        /// wakes either because of it or on WaitTimeout.
        /// </summary>
        private readonly AutoResetEvent newPriorityListSet = new AutoResetEvent(false);
        /// <summary>
        /// Sorted by ActualPriority, lowest first. setPriorityList replaces it as a whole array,
        /// while the ping pass in Process updates each entry's Status, Hash and ValidationResult in
        /// place.
        /// </summary>
        internal IList<ComponentData> components = new List<ComponentData>();
        private readonly object newPriorityListLock = new object();
        private readonly object actualPriorityListLock = new object();

        private int pingFrequency;
        /// <summary>
        /// Pending list written by SetPriorityList and consumed by setPriorityList. Outside the
        /// constructor, both happen under newPriorityListLock.
        /// </summary>
        private KeyValuePair<ActiveActiveComponent, int>[] newPriorityList;
        /// <summary>
        /// Replaced under actualPriorityListLock rather than changed in place. Class and NodeType
        /// are read from it, so it must exist before anything uses them.
        /// </summary>
        private ActiveActiveComponentStateList actualPriorityList;
        private static readonly object prioritisersLock = new object();

        public Prioritiser(ActiveActivePriorityList priorityList,
            IValidateComponentState validateComponentState = null, int pingFrequency = 5)
        {
            // The default of 5 seconds becomes a wait timeout of 5000 ms.
            SetPingFrequency(pingFrequency);

            // found stays true unless this call's own Add inserted the pair. Both an earlier
            // registration and a concurrent one that reaches the lock first therefore lead to the
            // exception below.
            bool found = true;
            if (!Prioritisers.Contains(new Tuple< ActiveActiveClass, Messaging.NodeType >(
                priorityList.Class, priorityList.NodeType)))
            {
                lock (prioritisersLock)
                {
                    if (Prioritisers.Add(
                        new Tuple< ActiveActiveClass, Messaging.NodeType>(priorityList.Class,
                            priorityList.NodeType)))
                        found = false;
                }
            }

            if (found)
                throw new InvalidOperationException(
                    string.Format("Attempt to create another Prioritiser instance for ActiveActiveClass={0} NodeType={1}",
                        priorityList.Class, priorityList.NodeType));

            // Built empty first because Class, NodeType and updateActualList all read
            // actualPriorityList before any ping has happened.
            actualPriorityList = new ActiveActiveComponentStateList(priorityList.Class, priorityList.NodeType,
                new ActiveActiveComponentState[0]);

            // Wraps the given validator, which may be null, so the primary/standby check runs on
            // every ping. NodeType is already readable here because actualPriorityList exists.
            this.validateComponentState = new TemporaryServerValidator(NodeType, validateComponentState);

            newPriorityList = priorityList.ToArray();
            // Builds components synchronously so the first ping pass already has targets. Every
            // component starts as Unavailable.
            setPriorityList();
        }

        protected override ICollection<WaitHandle> BuildWaitHandles()
        {
            return new List<WaitHandle> { newPriorityListSet };
        }

        protected override string GetThreadName()
        {
            return base.GetThreadName() + " - " + Class;
        }

        /// <summary>
        /// In milliseconds, because SetPingFrequency multiplies the seconds by 1000.
        /// </summary>
        protected override int WaitTimeout { get { return pingFrequency; } }

        protected override void Process(int triggerIndex)
        {
            switch (triggerIndex)
            {
                // No handle was signalled within pingFrequency ms, so every component is pinged in
                // list order, one at a time.
                case WaitHandle.WaitTimeout:
                    if (!components.Any()) return;

                    log.Debug(() => string.Format("Pinging components: {0} {1}", Class, NodeType));

                    for (int i = 0; i < components.Count; i++)
                    {
                        var componentIndex = i;
                        var status = FailoverServerStatus.Unavailable;
                        try
                        {
                            string validationResultStr;

                            // Blocks for the port check plus the WCF call. An exception goes to
                            // the catch, which marks the component Unavailable and leaves its
                            // previous Hash and ValidationResult as they were.
                            var pingState = ping(components[componentIndex]);
                            status = pingState.Status;
                            if (status != FailoverServerStatus.Unavailable)
                            {
                                if (validateComponentState != null)
                                {
                                    // Ok keeps ValidationResult true. Error and StandbyComponent
                                    // both clear it and differ only in how the result is logged
                                    // below.
                                    switch (validateComponentState.Validate(components[componentIndex].Component,
                                        pingState.ComponentSpecificState))
                                    {
                                        case ComponentValidationResult.Ok:
                                            validationResultStr = "validated OK";
                                            components[componentIndex].ValidationResult = true;
                                            break;
                                        case ComponentValidationResult.Error:
                                            validationResultStr = "validation error";
                                            components[componentIndex].ValidationResult = false;
                                            break;
                                        case ComponentValidationResult.StandbyComponent:
                                            validationResultStr = "standby";
                                            components[componentIndex].ValidationResult = false;
                                            break;
                                        default:
                                            throw new InvalidOperationException();
                                    }
                                }
                                else
                                {
                                    validationResultStr = "no validator";
                                }
                            }
                            else
                            {
                                validationResultStr = "";
                            }

                            // Hash is stored even when the component is Unavailable, so a failed
                            // port check resets it to 0.
                            components[componentIndex].Hash = pingState.Hash;

                            // The log level follows the outcome: unavailable or validation error
                            // is logged as an error with code 55, standby at info, and everything
                            // else only at debug.
                            if ((status == FailoverServerStatus.Unavailable) || (validationResultStr == "validation error"))
                            {
                                log.ErrorFormat(55,
                                    "{0} Pinged component={1} status={2} {3}", Class,  components[componentIndex].Component,
                                    status, validationResultStr);
                            }
                            else if (validationResultStr == "standby")
                            {
                                log.InfoFormat(79, "{0} Pinged component={1} status={2} {3}", Class,
                                    components[componentIndex].Component, status, validationResultStr);
                            }
                            else
                            {
                                // Copies the status so the deferred debug lambda formats the value
                                // from this iteration.
                                FailoverServerStatus statusTmp = status;
                                log.Debug(() =>
                                    string.Format("{0} Pinged component={1} status={2} {3}", Class, 
                                        components[componentIndex].Component, statusTmp, validationResultStr));
                            }

                            // Passes on the callbacks reported by the pinged component.
                            // PingComponent removes each caller's set once it returns it.
                            if (pingState.FailedCallbacks != null && pingState.FailedCallbacks.Any())
                            {
                                if (CallbacksFailed != null)
                                    CallbacksFailed(this, pingState.FailedCallbacks);
                            }
                        }
                        catch (Exception ex)
                        {
                            status = FailoverServerStatus.Unavailable;
                            using (SolroviaLogger.DisableLoggingStackForVerboseExceptions())
                            {
                                log.Error(55, string.Format(
                                    "Error pinging component={0} {1}", Class, components[componentIndex].Component), ex);
                            }
                        }
                        
                        // Written after the try/catch, so a ping that throws still overwrites the
                        // last known status.
                        components[componentIndex].Status = status;
                    }

                    // Republishes once after the whole pass, so readers get one snapshot per cycle
                    // rather than one per component.
                    updateActualList();

                    break;

                // Rebuilds under newPriorityListLock so SetPriorityList cannot replace
                // newPriorityList while it is being read.
                case 1:
                    log.Debug(() => string.Format("{0} New priority list is set", Class));
                    lock (newPriorityListLock)
                    {
                        setPriorityList();
                    }
                    break;
            }
        }

        public ActiveActiveClass Class
        {
            get { return actualPriorityList.Class; }
        }

        public Messaging.NodeType NodeType
        {
            get { return actualPriorityList.NodeType; }
        }

        public ActiveActiveComponentState TopPriorityComponent
        {
            get
            {
                // When the loop is not running and no unit test is running, an empty default state
                // is returned instead of the list.
                if (IsRunning || Solrovia.Utilities.Utilities.IsUnitTestRunning())
                {
                    return GetActualPriorityList().TopPriorityComponent();
                }
                else
                {
                    return default(ActiveActiveComponentState);
                }
            }
        }

        /// <summary>
        /// Only stores the list, signals the processing thread and saves the list to configuration,
        /// all while holding the lock. The components are rebuilt on the processing thread, so
        /// GetActualPriorityList shows the change only after Process handles the signal.
        /// </summary>
        public void SetPriorityList(ActiveActivePriorityList priorityList)
        {
            // These checks run only in debug builds; a release build accepts a list for another
            // class or node type.
            Debug.Assert(priorityList.Class == Class);
            Debug.Assert(priorityList.NodeType == NodeType);

            lock (newPriorityListLock)
            {
                newPriorityList = priorityList.ToArray();
                newPriorityListSet.Set();
                Utilities.SaveIntoConfiguration(priorityList);
            }
        }

        public void SetPingFrequency(int secs)
        {
            pingFrequency = secs * 1000;
        }

        public event EventHandler<ActiveActiveComponentStateChangedEventArgs> ActiveActiveComponentChanged;
        public event EventHandler<string[]> CallbacksFailed;

        /// <summary>
        /// Virtual so a different ping client can be supplied. setPriorityList calls it once for
        /// each component that is new to the list.
        /// </summary>
        protected virtual WcfClient< IPingComponent > CreateWcfIPingComponentClient(
            string address, int port)
        {
            return new WcfClient<IPingComponent>(address, port) { SendTimeout = 3000 };
        }

        public ActiveActiveComponentStateList GetActualPriorityList()
        {
            lock (actualPriorityListLock)
            {
                // Returns a new list object on each call, so callers can keep it without holding
                // the lock.
                return new ActiveActiveComponentStateList(actualPriorityList);
            }
        }

        public void NotifyComponentLatestStatus(ActiveActiveComponent component, bool status)
        {
        }

        /// <summary>
        /// Builds a new state list from components in their sorted order and compares the top entry
        /// before and after, inside the lock. ActiveActiveComponentChanged is raised only after the
        /// lock is released, and only if the top entry differs by Equals. Changes to lower entries
        /// alone raise nothing.
        /// </summary>
        private void updateActualList()
        {
            ActiveActiveComponentState prevTopPriorityComponent;
            ActiveActiveComponentState newTopPriorityComponent;

            lock (actualPriorityListLock)
            {
                prevTopPriorityComponent = actualPriorityList.TopPriorityComponent();

                actualPriorityList = new ActiveActiveComponentStateList(Class, NodeType,
                    components.Select(c =>
                        new ActiveActiveComponentState(c.Component, c.Hash, c.OriginalPriority,
                            c.ActualPriority, c.Status, c.ValidationResult)).ToArray());

                newTopPriorityComponent = actualPriorityList.TopPriorityComponent();
            }

            if (!newTopPriorityComponent.Equals(prevTopPriorityComponent))
                onActiveComponentChanged(prevTopPriorityComponent, newTopPriorityComponent);
        }

        private void logComponents()
        {
            if (log.IsDebugEnabled)
            {
                log.DebugFormat("{0} Received the following components priority list:", Class);
                foreach (var componentAndPriority in components)
                    log.Debug(() =>
                        string.Format("{0} Component={1} priority={2}", Class, 
                            componentAndPriority.Component, componentAndPriority.OriginalPriority));
            }
        }

        /// <summary>
        /// Merges the pending list into components. A component already known, matched with Equals,
        /// keeps its ping client, status, validation result and hash and takes the new priority. An
        /// unknown component gets a new ping client, Unavailable, a passing validation result and
        /// hash 0. Example: with A known and a new list of (B,2),(A,1), the result is A with its
        /// old state followed by a fresh B, sorted by priority 1 then 2.
        /// </summary>
        private void setPriorityList()
        {
            if (newPriorityList == null) return;

            var newComponents = new List<ComponentData>();

            foreach (var componentAndPriority in newPriorityList)
            {
                var component = components.FirstOrDefault(c => c.Component.Equals(componentAndPriority.Key));

                if (component != null)
                {
                    newComponents.Add(new ComponentData(component.Component, componentAndPriority.Value,
                        component.WcfClient, component.Status, component.ValidationResult, component.Hash));
                }
                else
                {
                    newComponents.Add(new ComponentData(componentAndPriority.Key, componentAndPriority.Value,
                        CreateWcfIPingComponentClient(componentAndPriority.Key.Address, componentAndPriority.Key.Port), 
                        FailoverServerStatus.Unavailable, true, 0L));
                }
            }

            var newComponentsArray = newComponents.ToArray();
            Array.Sort(newComponentsArray, new ComponentDataComparer());
            components = newComponentsArray;

            logComponents();
            updateActualList();

            // Cleared so that each pending list is consumed once.
            newPriorityList = new KeyValuePair<ActiveActiveComponent, int>[0];
        }

        private void onActiveComponentChanged(
            ActiveActiveComponentState oldState, ActiveActiveComponentState newState)
        {
            log.InfoFormat("{0} AA component changed: {1} => {2}", Class,
                oldState.IsEmpty ? "empty" : oldState.ToString(),
                newState.IsEmpty ? "empty" : newState.ToString());

            if (ActiveActiveComponentChanged != null)
                ActiveActiveComponentChanged(this, new ActiveActiveComponentStateChangedEventArgs(oldState,
                    newState));
        }

        /// <summary>
        /// Waits synchronously for NetUtil.IsListening on the component's address and port, and
        /// makes the WCF Ping only when it returns true. Otherwise it returns Unavailable with hash
        /// 0 without using the WCF client. This process's own address is sent so the pinged
        /// PingComponent can track its caller.
        /// </summary>
        private static ComponentPingState ping(ComponentData componentData)
        {
            Task<bool> task = NetUtil.IsListening(componentData.Component.Address, componentData.Component.Port, 2000);
            task.Wait();
            if (task.Result)
                return componentData.WcfClient.ServerProxy.Ping(ComponentIdentification.Current.Address());
            else
                return new ComponentPingState(FailoverServerStatus.Unavailable, 0L);
        }

        /// <summary>
        /// Mutable record for one component. Each ping overwrites Status, Hash and
        /// ValidationResult, while Component and both priorities are fixed at construction.
        /// </summary>
        internal class ComponentData
        {
            public ComponentData(ActiveActiveComponent component, int originalPriority, WcfClient<IPingComponent> wcfClient,
                FailoverServerStatus status, bool validationResult, long hash)
            {
                Component = component;
                // ActualPriority starts equal to OriginalPriority. It is the value used by the
                // sort and in the published state.
                ActualPriority = OriginalPriority = originalPriority;
                WcfClient = wcfClient;
                Status = status;
                ValidationResult = validationResult;
                Hash = hash;
            }

            public ActiveActiveComponent Component { get; private set; }

            public int OriginalPriority { get; private set; }

            public int ActualPriority { get; private set; }

            public WcfClient<IPingComponent> WcfClient { get; set; }

            public FailoverServerStatus Status { get; set; }

            public bool ValidationResult { get; set; }

            public long Hash { get; set; }
        }

        /// <summary>
        /// Sorts by ActualPriority in ascending order, so a lower number ranks first. Array.Sort
        /// does not keep the input order of equal priorities.
        /// </summary>
        private class ComponentDataComparer : IComparer<ComponentData>
        {
            public int Compare(ComponentData lhsData, ComponentData rhsData)
            {
                return Comparer<int>.Default.Compare(lhsData.ActualPriority, rhsData.ActualPriority);
            }
        }

        /// <summary>
        /// The supplied validator runs first, and any result other than Ok is returned as is.
        /// Otherwise the PrimaryServer flag in the ping state decides: true gives Ok, false gives
        /// StandbyComponent. When the flag is absent, the result is Ok.
        /// </summary>
        private class TemporaryServerValidator : IValidateComponentState
        {
            private readonly Messaging.NodeType nodeType;
            private readonly IValidateComponentState orgValidator;

            public TemporaryServerValidator(Messaging.NodeType nodeType, IValidateComponentState orgValidator)
            {
                this.nodeType = nodeType;
                this.orgValidator = orgValidator;
            }

            public ComponentValidationResult Validate(ActiveActiveComponent component,
                IDictionary<string, object> componentSpecificState)
            {
                object prop;
                if (orgValidator != null)
                {
                    var validationResult = orgValidator.Validate(component, componentSpecificState);
                    if (validationResult != ComponentValidationResult.Ok)
                        return validationResult;
                }

                if (componentSpecificState.TryGetValue(ComponentPingState.IS_PRIMARY_SERVER, out prop))
                {
                    // A value that is not a bool throws InvalidCastException, which Process
                    // catches and turns into Unavailable.
                    var isPrimaryComponent = (bool)prop;

                    log.Debug(() =>
                        string.Format("{0} - {1} {2}", component,
                            isPrimaryComponent ? "primary" : "standby", nodeType));

                    return isPrimaryComponent
                        ? ComponentValidationResult.Ok
                        : ComponentValidationResult.StandbyComponent;
                }
                else
                {
                    return ComponentValidationResult.Ok;
                }
            }
        }
    }
}
