using Okta.Devices.SDK.Credentials;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Default implementation of the <see cref="ICredentialOptions"/> interface
    /// </summary>
    public class AuthenticatorCredentialOptions : ICredentialOptions
    {
        /// <summary>
        /// Constructs instance of <see cref="AuthenticatorCredentialOptions"/>
        /// </summary>
        /// <param name="keyCreationFlags">specifies key creation flags.</param>
        /// <param name="keySize">Specifies the size of the key.</param>
        /// <param name="credentialEventHandler"><see cref="ICredentialEventHandler"/> instance to use for credential events</param>
        /// <param name="keyType">Specifies the requested key type.</param>
        public AuthenticatorCredentialOptions(
            AuthenticatorKeyCreationFlags keyCreationFlags,
            ICredentialEventHandler credentialEventHandler,
            int keySize,
            DeviceCredentialType keyType)
        {
            // Values are stored as given, with no checks. A null event handler or an out-of-range
            // key size passes through to whatever reads these options.
            CredentialEventHandler = credentialEventHandler;
            KeyCreationFlags = keyCreationFlags;
            DefaultKeySize = keySize;
            DefaultKeyType = keyType;
        }

        /// <summary>
        /// Key creation flags
        /// </summary>
        public AuthenticatorKeyCreationFlags KeyCreationFlags { get; }

        /// <summary>
        /// Collects events from Okta Devices SDK during credential creation
        /// </summary>
        public ICredentialEventHandler CredentialEventHandler { get; }

        /// <inheritdoc />
        public int DefaultKeySize { get; }

        /// <inheritdoc />
        public DeviceCredentialType DefaultKeyType { get; }
    }
}
