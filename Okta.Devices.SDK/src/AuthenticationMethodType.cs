/*
 * Kinds of authentication method; Unknown is 0 and so the default.
 */
namespace Okta.Devices.SDK
{
    public enum AuthenticationMethodType
    {
        Unknown,
        SignedNonce,
        Push,
        Totp,
    }
}
