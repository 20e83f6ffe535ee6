/*
 * Checks one component against a name-keyed dictionary of component-specific state and returns a
 * ComponentValidationResult.
 */
using System.Collections.Generic;
using Solrovia.Emcs.MessageBus;
using Solrovia.Emcs.MessageBus.ActiveActive;

namespace Solrovia.Server.ActiveActive
{
    public interface IValidateComponentState
    {
        ComponentValidationResult Validate(ActiveActiveComponent component, IDictionary<string, object> componentSpecificState);
    }
}
