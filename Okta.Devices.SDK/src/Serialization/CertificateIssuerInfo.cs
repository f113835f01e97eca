using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    /// A certificate authority named in a challenge, whose certificates may sign a management
    /// attestation.
    /// </summary>
    [DataContract]
    public class CertificateIssuerInfo
    {
        [DataMember(Name = "aki", EmitDefaultValue = false)]
        public string AuthorityKeyIdentifier { get; set; }

        [DataMember(Name = "issuerDN", EmitDefaultValue = false)]
        public string IssuerDistinguishedName { get; set; }

        /// <summary>
        /// Gets the issuer's distinguished name, parsed; a missing name throws.
        /// </summary>
        public X500DistinguishedName X500DistinguishedName => new X500DistinguishedName(this.IssuerDistinguishedName);

        /// <inheritdoc/>
        public override string ToString()
        {
            return $"{this.IssuerDistinguishedName} (aki {this.AuthorityKeyIdentifier})";
        }
    }
}
