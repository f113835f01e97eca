using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    /// RSA JSON web key: modulus and exponent, base64url encoded.
    /// </summary>
    [DataContract]
    public class RsaKey : JSonWebKey
    {
        /// <summary>
        /// The key type is always initialised to "RSA".
        /// </summary>
        public RsaKey() : base("RSA")
        {
        }

        [DataMember(Name = "n", EmitDefaultValue = false)]
        public string Modulus { get; set; }

        [DataMember(Name = "e", EmitDefaultValue = false)]
        public string Exponent { get; set; }
    }
}
