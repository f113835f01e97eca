using System;
using Okta.Devices.SDK.Windows.Native.Interop;

namespace Okta.Devices.SDK.Windows.Extensions
{
    /// <summary>
    /// Extensions for <see cref="KeyProviderType"/>.
    /// </summary>
    internal static class KeyProviderTypeExtensions
    {
        /// <summary>
        /// Gets the name CNG knows the key storage provider by.
        /// </summary>
        /// <param name="type">The provider type.</param>
        /// <returns>The provider name.</returns>
        public static string GetNativeName(this KeyProviderType type)
        {
            switch (type)
            {
                case KeyProviderType.Software:
                    return NCryptLibraryMethods.MS_KEY_STORAGE_PROVIDER;
                case KeyProviderType.TPM:
                    return NCryptLibraryMethods.MS_PLATFORM_CRYPTO_PROVIDER;
                case KeyProviderType.NGC:
                    return NCryptLibraryMethods.MS_NGC_KEY_STORAGE_PROVIDER;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, "No key storage provider for this type.");
            }
        }

        /// <summary>
        /// Gets the three-letter short name that starts the names of keys of this provider type:
        /// SFT and HDW for silent software and TPM keys, PNS and PNH for their user-presence
        /// (PIN) forms, and BIO for Windows Hello keys.
        /// </summary>
        /// <param name="type">The provider type.</param>
        /// <param name="isUserPresenceKeyOrBioOrPinKey">Whether the key needs user presence.</param>
        /// <returns>The short name.</returns>
        public static string GetKeyShortName(this KeyProviderType type, bool isUserPresenceKeyOrBioOrPinKey)
        {
            switch (type)
            {
                case KeyProviderType.Software:
                    return isUserPresenceKeyOrBioOrPinKey ? "PNS" : "SFT";
                case KeyProviderType.TPM:
                    return isUserPresenceKeyOrBioOrPinKey ? "PNH" : "HDW";
                case KeyProviderType.NGC:
                    return "BIO";
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, "No key short name for this type.");
            }
        }
    }
}
