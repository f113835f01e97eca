/*
 * Exposes the app's OAuth client id and its operation mode.
 */
namespace Okta.Devices.SDK.Authenticator
{
    public interface IAuthenticatorApplication
    {
        string OAuthClientId { get; }

        AuthenticatorOperationMode OperationMode { get; }
    }
}
