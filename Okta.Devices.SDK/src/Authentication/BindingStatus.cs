/*
 * Whether a binding is registered; Unknown is 0 and so the default.
 */
namespace Okta.Devices.SDK.Authentication
{
    public enum BindingStatus
    {
        Unknown,
        Registered,
        NotRegistered,
    }
}
