/*
 * Result of looking up a key; only Found means success.
 */
namespace Okta.Devices.SDK.Authenticator.Entities
{
    public enum KeyCheckResult
    {
        Unknown,
        Found,
        KeyNotFound,
        UnknownEnrollment,
        RdpNotAccessible,
    }
}
