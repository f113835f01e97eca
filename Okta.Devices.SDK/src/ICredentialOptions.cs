using Okta.Devices.SDK.Credentials;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// The credential options to be used when credentials are created or loaded.
    /// </summary>
    public interface ICredentialOptions
    {
        /// <summary>
        /// Gets the key creation flags that are used during credential creation.
        /// </summary>
        AuthenticatorKeyCreationFlags KeyCreationFlags { get; }

        /// <summary>
        /// Gets the credential event handler that will be used to callback when credential events occur.
        /// </summary>
        ICredentialEventHandler CredentialEventHandler { get; }

        /// <summary>
        /// Gets the default credential key size to use when none specified.
        /// </summary>
        int DefaultKeySize { get; }

        /// <summary>
        /// Gets the default credential type to use when none specified.
        /// </summary>
        DeviceCredentialType DefaultKeyType { get; }
    }
}
