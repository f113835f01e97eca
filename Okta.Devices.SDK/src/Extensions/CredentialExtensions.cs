/*
 * Derives key traits from the first three characters of a credential Id and maps them to
 * protection flags, authentication method references and telemetry values; it also picks the
 * requester name from organization and enrollment URLs. Every key-based helper goes through
 * GetKeyTypeIdentifier, so a null credential or Id gives a null prefix, which each caller treats
 * as matching no key kind.
 */
using Okta.Devices.SDK.Credentials;
using Okta.Devices.SDK.Telemetry;
using System;
using System.Collections.Generic;

namespace Okta.Devices.SDK.Extensions
{
    /// <summary>
    /// Extension methods for <see cref="IDeviceCredential"/>.
    /// </summary>
    public static class CredentialExtensions
    {
        /// <summary>
        /// Prefixes compared against the first three characters of a credential Id; HDW and PNH
        /// count as hardware in IsHardwareKey, and PNS and PNH yield the pin method reference.
        /// </summary>
        private const string KeyShortNameSoftware = "SFT";
        private const string KeyShortNameSoftwarePin = "PNS";
        private const string KeyShortNameHardware = "HDW";
        private const string KeyShortNameHardwarePin = "PNH";
        private const string KeyShortNameBiometric = "BIO";

        /// <summary>
        /// Values yielded by GetAuthenticationMethodReferences; a single key can yield more than
        /// one of them.
        /// </summary>
        private const string AuthenticationMethodReferenceUser = "user";
        private const string AuthenticationMethodReferencePin = "pin";
        private const string AuthenticationMethodReferenceHardwareKey = "hwk";

        /// <summary>
        /// Gets the <see cref="OktaKeyProtectionType"/> for the credential.
        /// </summary>
        /// <param name="credential">The credential.</param>
        /// <returns>The <see cref="OktaKeyProtectionType"/> that specifies the key protection type.</returns>
        public static OktaKeyProtectionType GetKeyProtectionType(this IDeviceCredential credential)
        {
            // A null credential gives Unknown rather than throwing.
            if (credential != null)
            {
                return credential.IsHardwareKey
                    ? OktaKeyProtectionType.Hardware
                    : OktaKeyProtectionType.Software;
            }

            return OktaKeyProtectionType.Unknown;
        }

        /// <summary>
        /// Matches BIO, PNH and PNS with a case-sensitive comparison; a null or unmatched prefix
        /// gives false.
        /// </summary>
        internal static bool IsUserPresenceKey(this IDeviceCredentialIdentifier keyId)
        {
            var key = GetKeyTypeIdentifier(keyId);
            return IsUserPresenceKeyOrBioOrPinKey(key);
        }

        /// <summary>
        /// Runs the same test as IsUserPresenceKey, so both return identical results for any
        /// identifier.
        /// </summary>
        internal static bool IsUVBioOrPinKey(this IDeviceCredentialIdentifier keyId)
        {
            var key = GetKeyTypeIdentifier(keyId);
            return IsUserPresenceKeyOrBioOrPinKey(key);
        }

        internal static void TrackKeyDetailsForTelemetry(this IDeviceCredentialIdentifier keyId)
        {
            string keyTypeIdentifier = GetKeyTypeIdentifier(keyId);
            // Nothing is recorded when the credential or its Id is null.
            if (keyTypeIdentifier != null)
            {
                TrackKeyDetailsForTelemetry(keyId.Id, IsHardwareKey(keyTypeIdentifier), IsUserPresenceKeyOrBioOrPinKey(keyTypeIdentifier));
            }
        }

        /// <summary>
        /// Lazy iterator: the prefix is read only when the sequence is enumerated. Comparisons
        /// ignore case, so an Id starting with "pnh" yields hwk then pin, BIO yields user, and SFT
        /// or a null prefix yields nothing.
        /// </summary>
        internal static IEnumerable<string> GetAuthenticationMethodReferences(this IDeviceCredentialIdentifier keyId)
        {
            var key = GetKeyTypeIdentifier(keyId);

            if (KeyShortNameBiometric.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                yield return AuthenticationMethodReferenceUser;
            }

            if (KeyShortNameHardware.Equals(key, StringComparison.OrdinalIgnoreCase) || KeyShortNameHardwarePin.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                yield return AuthenticationMethodReferenceHardwareKey;
            }

            if (KeyShortNameSoftwarePin.Equals(key, StringComparison.OrdinalIgnoreCase) || KeyShortNameHardwarePin.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                yield return AuthenticationMethodReferencePin;
            }
        }

        /// <summary>
        /// A null enrollment falls back to the organization's internal URL; otherwise a non-empty
        /// ExternalUrl takes precedence further down the chain.
        /// </summary>
        internal static string GetKeyRequesterName(this IOrganizationInformation orgInfo, IDeviceEnrollment enrollment)
        {
            string externalUrl = null;

            if (enrollment != null)
            {
                externalUrl = enrollment.ExternalUrl;
            }

            return GetKeyRequesterName(orgInfo, externalUrl);
        }

        internal static string GetKeyRequesterName(this IOrganizationInformation orgInfo, string externalUrl = null)
        {
            ValidationExtensions.EnsureNotNull(orgInfo, nameof(orgInfo));

            return GetKeyRequesterName(orgInfo.InternalUrl, externalUrl);
        }

        /// <summary>
        /// internalUrl is validated even when an external URL will be used, so a null or blank
        /// internal URL always throws.
        /// </summary>
        internal static string GetKeyRequesterName(this string internalUrl, string externalUrl = null)
        {
            ValidationExtensions.EnsureNotNullOrBlank(internalUrl, nameof(internalUrl));

            var key = string.IsNullOrEmpty(externalUrl) ? internalUrl : externalUrl;

            // Host name extraction is left to TryGetFQDN on whichever URL was chosen.
            return OktaWebClientExtensions.TryGetFQDN(key);
        }

        private static bool IsUserPresenceKeyOrBioOrPinKey(string keyTypeIdentifier)
        {
            if ((keyTypeIdentifier == KeyShortNameBiometric) || (keyTypeIdentifier == KeyShortNameHardwarePin) || (keyTypeIdentifier == KeyShortNameSoftwarePin))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private static bool IsHardwareKey(string keyTypeIdentifier)
        {
            if (keyTypeIdentifier == KeyShortNameHardwarePin || keyTypeIdentifier == KeyShortNameHardware)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Ids shorter than three characters are returned whole, so "HD" stays "HD" and matches no
        /// prefix.
        /// </summary>
        private static string GetKeyTypeIdentifier(this IDeviceCredentialIdentifier credentialId)
        {
            if (credentialId == null || credentialId.Id == null)
            {
                return null;
            }
            else
            {
                if (credentialId.Id.Length >= 3)
                {
                    return credentialId.Id.Substring(0, 3);
                }
                else
                {
                    return credentialId.Id;
                }
            }
        }

        private static void TrackKeyDetailsForTelemetry(string id, bool isHardwareKey, bool userVerification)
        {
            // A PNH key gives SIGNED_NONCE_UV_HDW and an SFT key gives SIGNED_NONCE_POP_SFT; BIO
            // gives SIGNED_NONCE_UV_SFT because it is not a hardware prefix.
            var keyType = string.Concat("SIGNED_NONCE_", userVerification ? "UV" : "POP", "_", isHardwareKey ? KeyShortNameHardware : KeyShortNameSoftware);
            // The key type goes to scenario data, while the raw Id goes to operation data.
            OktaAuthenticator.Telemetry.AddScenarioData(TelemetryDataKey.KeyType, keyType);
            OktaAuthenticator.Telemetry.AddOperationData(TelemetryDataKey.KeyIdentifier, id);
        }
    }
}
