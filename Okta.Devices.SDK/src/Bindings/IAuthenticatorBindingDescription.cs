/*
 * A binding's name, its type, and whether it is origin bound.
 */
namespace Okta.Devices.SDK.Bindings
{
    public interface IAuthenticatorBindingDescription
    {
        string Name { get; }

        bool IsOriginBound { get; }

        AuthenticatorBindingType Type { get; }
    }
}
