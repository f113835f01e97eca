using Okta.Devices.SDK.Credentials.Internal;

namespace Okta.Devices.SDK.Credentials
{
    /// <summary>
    /// Platform key store abstraction. The two Supports flags tell callers whether hardware-backed
    /// or biometric keys may be requested.
    /// </summary>
    public interface ICredentialManager
    {
        bool SupportsHardwareKeys { get; }

        bool SupportsBiometricKeys { get; }

        /// <summary>
        /// Create a credential for the specified platform.
        /// </summary>
        /// <param name="options">The credential creation options.</param>
        /// <returns>The object that represents the key container entry.</returns>
        IDeviceCredential CreateKey(CredentialCreationOptions options);

        /// <summary>
        /// Load the credential object for the specified platform.
        /// </summary>
        /// <param name="options">The credential access options.</param>
        /// <returns>The object that represents the key container entry.</returns>
        IDeviceCredential LoadKey(CredentialAccessOptions options);

        /// <summary>
        /// Checks for the key's presence without loading it, so no user prompt or interaction is
        /// needed.
        /// </summary>
        bool KeyExists(IDeviceCredentialIdentifier id);

        /// <summary>
        /// Removes the specified key from the platform store.
        /// </summary>
        /// <param name="id">The key identifier to remove.</param>
        /// <returns>True if successful, otherwise false.</returns>
        bool RemoveKey(IDeviceCredentialIdentifier id);
    }
}
