/*
 * A binding that is configured, then registered or unregistered.
 */
namespace Okta.Devices.SDK.Bindings
{
    public interface IAuthenticatorBinding : IAuthenticatorBindingDescription
    {
        void Configure();

        void Register();

        void Unregister();
    }
}
