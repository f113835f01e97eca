/*
 * Exposes the core's settings: storage location and encryption key, client credentials, org URL,
 * registry path, version, TOTP cache lifetime in milliseconds and a direct-auth switch.
 */
namespace Okta.DeviceAccess.Core.Configuration
{
    public interface IOktaDeviceAccessConfiguration
    {
        string StorageFolder { get; }

        string StorageFileName { get; }

        byte[] StorageEncryptionKey { get; }

        string ClientId { get; }

        string ClientSecret { get; }

        string OrgUrl { get; }

        string RegistryPath { get; }

        string Version { get; }

        int TotpCacheExpiryInMilliseconds { get; }

        bool UseDirectAuth { get; }
    }
}
