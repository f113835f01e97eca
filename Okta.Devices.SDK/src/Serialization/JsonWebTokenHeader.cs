using Okta.Devices.SDK.Extensions;
using System;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    ///     Standard base for Json Web Token header.
    /// </summary>
    [DataContract]
    public class JsonWebTokenHeader
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="JsonWebTokenHeader"/> class.
        /// </summary>
        public JsonWebTokenHeader()
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="JsonWebTokenHeader"/> class.
        /// </summary>
        /// <param name="kid">
        ///     The key id to set for parameter <see cref="JsonWebTokenHeader.KeyId"/>. When used to construct a new instance 
        ///     of the <see cref="Okta.Devices.SDK.Identity.JsonWebToken{TJsonWebTokenPayload}"/> class for generating a JWT,
        ///     the value provided here should be from the same key used for signature generation to allow resource owner to verify
        ///     presence of token on client's bound device.
        /// </param>
        /// <param name="alg">
        ///     The algorithm to set for parameter <see cref="JsonWebTokenHeader.Algorithm"/>. By default, it is set
        ///     to "RS256", a constant in the Okta Devices SDK for Okta device bound authentication. 
        /// </param>
        /// <param name="typ">
        ///     The type of the JSON Web Token. By default, it is set to "JWT", to mean this is a JSON Web Token.
        /// </param>
        public JsonWebTokenHeader(string kid, string alg = "RS256", string typ = "JWT")
        {
            // The key id is stored exactly as given; a null kid leaves the header without a "kid"
            // member because of EmitDefaultValue = false.
            Algorithm = alg;
            Type = typ;
            KeyId = kid;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="JsonWebTokenHeader"/> class.
        /// </summary>
        /// <param name="signerCertificate">
        ///     The certificate used to sign the challenge response. 
        /// </param>
        /// <param name="alg">
        ///     The algorithm to set for parameter <see cref="JsonWebTokenHeader.Algorithm"/>. By default, it is set
        ///     to "RS256", a constant in the Okta Devices SDK for Okta device bound authentication. 
        /// </param>
        /// <param name="typ">
        ///     The type of the JSON Web Token. By default, it is set to "JWT", to mean this is a JSON Web Token.
        /// </param>
        public JsonWebTokenHeader(X509Certificate2 signerCertificate, string alg = "RS256", string typ = "JWT") :
            this(signerCertificate?.Thumbprint, alg, typ)
        {
            // The certificate constructor uses the certificate thumbprint as the key id, so a null
            // certificate passes a null kid to the chained constructor and then fails here when
            // the hash is read.
            CertificateHash = signerCertificate.GetCertHash().ToUrlSafeBase64NoPadding();
            // The chain holds only the signer certificate itself, DER encoded in standard Base64
            // with padding, unlike the URL-safe unpadded "x5t" value above.
            CertificateChain = new string[] { Convert.ToBase64String(signerCertificate.Export(X509ContentType.Cert)) };
        }

        /// <summary>
        ///     Gets or sets the algorithm of the Json Web Token.
        /// </summary>
        [DataMember(Name = "alg", EmitDefaultValue = false)]
        public string Algorithm { get; set; }

        /// <summary>
        ///     Gets or sets the type of the Json Web Token.
        /// </summary>
        [DataMember(Name = "typ", EmitDefaultValue = false)]
        public string Type { get; set; }

        /// <summary>
        ///     Gets or sets the key id of header.
        /// </summary>
        [DataMember(Name = "kid", EmitDefaultValue = false)]
        public string KeyId { get; set; }

        /// <summary>
        ///     Gets or sets the certificate chain.
        /// </summary>
        [DataMember(Name = "x5c", EmitDefaultValue = false)]
        public string[] CertificateChain { get; set; }

        /// <summary>
        ///     Gets or sets the certificate hash.
        /// </summary>
        [DataMember(Name = "x5t", EmitDefaultValue = false)]
        public string CertificateHash { get; set; }
    }
}
