/*
 * A value type pairing a credential identifier with a usage context, compared and hashed by both
 * fields together.
 */
using System;
namespace Okta.Devices.SDK.Credentials.Internal
{
    public struct CredentialAccessOptions : IEquatable<CredentialAccessOptions>
    {
        public CredentialAccessOptions(IDeviceCredentialIdentifier identifer)
        {
            Identifer = identifer;
            // The usage context starts at its default value until the setter replaces it.
            UsageContext = default(CredentialUsageContext);
        }

        public IDeviceCredentialIdentifier Identifer { get; set; }
        public CredentialUsageContext UsageContext { get; set; }

        public static bool operator ==(CredentialAccessOptions left, CredentialAccessOptions right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(CredentialAccessOptions left, CredentialAccessOptions right)
        {
            return !(left == right);
        }

        public override bool Equals(object obj)
        {
            if (obj is CredentialAccessOptions options)
            {
                return Equals(options);
            }

            return false;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Identifer, UsageContext);
        }

        public bool Equals(CredentialAccessOptions other)
        {
            // Equal only when both fields compare equal with ==. GetHashCode combines the same two
            // fields, so equal values give equal hashes.
            return Identifer == other.Identifer &&
                UsageContext == other.UsageContext;
        }
    }
}
