/*
 * Credential events: key creation and access, a request for authentication, and a failed silent
 * attempt.
 */
using Okta.Devices.SDK.Authenticator;

namespace Okta.Devices.SDK
{
    public enum CredentialEventType
    {
        Unknown,
        KeyCreation,
        KeyAccess,
        AuthenticationRequired,
        SilentAuthenticationFailed,
    }
}
