/*
 * Declares the outcome of validating a component and a WCF contract through which a component
 * reports itself alive by address. The ping is request-reply, so the caller blocks until it
 * receives a ComponentPingState.
 */
using Solrovia.Emcs.MessageBus;
using Solrovia.Messaging;
using System.ServiceModel;
using WcfLib;

namespace Solrovia.Server.ActiveActive
{
    public enum ComponentValidationResult
    {
        None, // Either unknown - not validated yet - or unknown - could not be validated
        Ok,
        Error,
        StandbyComponent
    }

    [ServiceContract(Namespace = "http://WcfCommon")]
    public interface IPingComponent
    {
        /// <summary>
        /// The method does a keep alive for a component and also checks if the client has been validated.
        /// </summary>
        /// <param name="componentAddress">The address of the client component that is notified up to be alive.</param>
        /// <returns>Returns ValidationOk if the component has been validated.</returns>
        [OperationContract(IsOneWay = false)]
        ComponentPingState Ping(BaseLogicalAddress componentAddress);
    }
}
