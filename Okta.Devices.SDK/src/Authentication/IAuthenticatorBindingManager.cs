/*
 * Manages a set of bindings of one type that implements IAuthenticatorBinding: it adds and removes
 * them with a bool result, lists them, and reports each one's registration status.
 */
using System.Collections.Generic;
using Okta.Devices.SDK.Bindings;

namespace Okta.Devices.SDK.Authentication
{
    public interface IAuthenticatorBindingManager<TBinding> where TBinding : IAuthenticatorBinding
    {
        bool AddBinding(TBinding binding);

        bool RemoveBinding(TBinding binding);

        IList<TBinding> GetBindings();

        BindingStatus GetBindingStatus(TBinding binding);
    }
}
