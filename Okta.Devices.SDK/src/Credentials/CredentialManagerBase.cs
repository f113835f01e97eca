namespace Okta.Devices.SDK.Credentials
{
    using Okta.Devices.SDK.Credentials.Internal;
    using Okta.Devices.SDK.Exceptions;
    using Okta.Devices.SDK.Extensions;
    using Okta.Devices.SDK.Extensions.Error;

    /// <summary>
    /// Base class for accessing the credential on different platforms.
    /// </summary>
    public abstract class CredentialManagerBase : ICredentialManager
    {
        /// <inheritdoc />
        public virtual bool SupportsHardwareKeys => false;

        /// <inheritdoc />
        public virtual bool SupportsBiometricKeys => false;

        /// <summary>
        /// Gets the credential creation flags.
        /// </summary>
        protected AuthenticatorKeyCreationFlags CreationFlags { get; }

        /// <summary>
        /// Gets a value indicating whether to force user presence keys.
        /// </summary>
        protected bool ForceUserPresenceKeys { get; }

        /// <inheritdoc/>
        public abstract IDeviceCredential CreateKey(CredentialCreationOptions options);

        /// <inheritdoc/>
        public abstract bool KeyExists(IDeviceCredentialIdentifier id);

        /// <inheritdoc/>
        public abstract IDeviceCredential LoadKey(CredentialAccessOptions options);

        /// <inheritdoc/>
        public abstract bool RemoveKey(IDeviceCredentialIdentifier id);
    }
}
