/*
 * Holds the settings used to create a credential key: its size, key type, credential type,
 * creation flags and usage context. It derives from them whether biometrics are allowed, whether
 * the key needs user presence, whether it falls back to a PIN and whether it is sandboxed. Values
 * compare and hash by the five stored fields only. The derived flags follow from those fields, so
 * equal values always agree on them.
 */
using System;

namespace Okta.Devices.SDK.Credentials.Internal
{
    public struct CredentialCreationOptions : IEquatable<CredentialCreationOptions>
    {
        public CredentialCreationOptions(VerificationCredentialType credentialType, AuthenticatorKeyCreationFlags creationFlags, int keySize, DeviceCredentialType type)
        {
            KeySize = keySize;
            KeyType = type;
            CredentialType = credentialType;
            KeyCreationFlags = creationFlags;
            // The usage context is not a constructor argument and starts at its default value.
            UsageContext = default(CredentialUsageContext);
        }

        public int KeySize { get; set; }

        public DeviceCredentialType KeyType { get; set; }

        public VerificationCredentialType CredentialType { get; set; }

        public AuthenticatorKeyCreationFlags KeyCreationFlags { get; set; }

        public CredentialUsageContext UsageContext { get; set; }

        /// <summary>
        /// True unless the DisableWindowsHello flag is set.
        /// </summary>
        public bool AllowBiometrics => !KeyCreationFlags.HasFlag(AuthenticatorKeyCreationFlags.DisableWindowsHello);

        /// <summary>
        /// Any one of three conditions makes this true. For example, CredentialType
        /// UserVerificationBioOrPin with no flags gives true, as does the ForceUserPresence flag
        /// with any credential type.
        /// </summary>
        public bool IsUserPresenceKey => KeyCreationFlags.HasFlag(AuthenticatorKeyCreationFlags.ForceUserPresence) || CredentialType == VerificationCredentialType.UserPresence || CredentialType == VerificationCredentialType.UserVerificationBioOrPin;

        public bool IsPinFallback => CredentialType == VerificationCredentialType.UserVerificationBioOrPin;

        /// <summary>
        /// The exact inverse of IsUserPresenceKey, so a UserPresence credential is never sandboxed.
        /// </summary>
        public bool IsSandboxed => !IsUserPresenceKey;

        public static bool operator ==(CredentialCreationOptions left, CredentialCreationOptions right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(CredentialCreationOptions left, CredentialCreationOptions right)
        {
            return !(left == right);
        }

        public override bool Equals(object obj)
        {
            if (obj is CredentialCreationOptions options)
            {
                return Equals(options);
            }

            return false;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(KeySize, KeyCreationFlags, KeyType, UsageContext, CredentialType);
        }

        /// <summary>
        /// All five stored fields must match. They are the same fields GetHashCode combines.
        /// </summary>
        public bool Equals(CredentialCreationOptions other)
        {
            return KeySize == other.KeySize &&
                KeyCreationFlags == other.KeyCreationFlags &&
                KeyType == other.KeyType &&
                UsageContext == other.UsageContext &&
                CredentialType == other.CredentialType;
        }
    }
}
