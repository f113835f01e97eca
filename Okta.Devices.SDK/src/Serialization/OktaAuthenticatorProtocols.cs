/*
 * JSON web key contracts. JSonWebKey holds the members every key shares: kty, alg, kid, use and
 * the okta:kpr protection value. EllipticCurveKey adds the curve coordinates, while
 * EllipticCurveOrRsaKey carries both the EC and the RSA fields in one flat shape. The From
 * factories copy a typed key into that flat shape. AsExplicitType reads kty to rebuild the typed
 * class, so a key can pass through the combined shape and come back as its typed class.
 */
using System;
using Okta.Devices.SDK.Credentials;
using Okta.Devices.SDK.Extensions;
using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    [DataContract]
    public class OktaAuthenticatorTypeProtocol
    {
        [DataMember(Name = "type", EmitDefaultValue = false)]
        public string Type { get; set; }

        [DataMember(Name = "settings", EmitDefaultValue = false)]
        public OktaAuthenticatorTypeProtocolSettings Settings { get; set; }
    }

    /// <summary>
    /// KnownType lets the data contract serializer accept RsaKey and EllipticCurveKey instances
    /// wherever a JSonWebKey is declared.
    /// </summary>
    [DataContract]
    [KnownType(typeof(RsaKey))]
    [KnownType(typeof(EllipticCurveKey))]
    public class JSonWebKey : OktaJsonObject
    {
        public JSonWebKey()
        { }

        public JSonWebKey(string keyType)
        {
            Type = keyType;
        }

        /// <summary>
        /// Copies only the shared members; callers copy the key material afterwards, as the From
        /// factories do in their object initializers.
        /// </summary>
        protected JSonWebKey(JSonWebKey clone)
        {
            Type = clone.Type;
            Algorithm = clone.Algorithm;
            KeyId = clone.KeyId;
            KeyUsage = clone.KeyUsage;
            OktaKeyProtection = clone.OktaKeyProtection;
        }

        [DataMember(Name = "kty", EmitDefaultValue = false)]
        public string Type { get; set; }

        [DataMember(Name = "alg", EmitDefaultValue = false)]
        public string Algorithm { get; set; }

        [DataMember(Name = "kid", EmitDefaultValue = false)]
        public string KeyId { get; set; }

        [DataMember(Name = "use", EmitDefaultValue = false)]
        public string KeyUsage { get; set; }

        /// <summary>
        /// Carries OktaKeyProtection as its JSON text under okta:kpr; the enum property itself is
        /// not a data member.
        /// </summary>
        [DataMember(Name = "okta:kpr", EmitDefaultValue = false)]
        public string OktaKeyProtectionString
        {
            get => OktaKeyProtection.JsonSerialize();
            set => OktaKeyProtection = value.JsonDeserialize<OktaKeyProtectionType>();
        }

        public OktaKeyProtectionType OktaKeyProtection { get; set; }
    }

    /// <summary>
    /// Only the fields that are set get written, because each uses EmitDefaultValue = false. So
    /// JSON built from an RSA key has n and e but no crv, x or y.
    /// </summary>
    [DataContract]
    public class EllipticCurveOrRsaKey : JSonWebKey
    {
        public EllipticCurveOrRsaKey()
        { }

        protected EllipticCurveOrRsaKey(JSonWebKey key): base(key)
        {
        }

        [DataMember(Name = "crv", EmitDefaultValue = false)]
        public string Curve { get; set; }

        [DataMember(Name = "x", EmitDefaultValue = false)]
        public string X { get; set; }

        [DataMember(Name = "y", EmitDefaultValue = false)]
        public string Y { get; set; }

        [DataMember(Name = "n", EmitDefaultValue = false)]
        public string Modulus { get; set; }

        [DataMember(Name = "e", EmitDefaultValue = false)]
        public string Exponent { get; set; }

        /// <summary>
        /// Null input gives null output, which lets OktaAuthenticatorKeys pass optional keys
        /// straight through. Example: an RSA key with n and e gives a flat key with the same kty,
        /// alg, kid, use and protection plus Modulus and Exponent. Its Curve, X and Y stay null.
        /// </summary>
        public static EllipticCurveOrRsaKey FromRsaKey(RsaKey key)
        {
            if (key == null)
            {
                return null;
            }

            return new EllipticCurveOrRsaKey(key)
            {
                Modulus = key.Modulus,
                Exponent = key.Exponent
            };
        }

        public static EllipticCurveOrRsaKey FromEllipticCurveKey(EllipticCurveKey key)
        {
            if (key == null)
            {
                return null;
            }

            return new EllipticCurveOrRsaKey(key)
            {
                Curve = key.Curve,
                X = key.X,
                Y = key.Y
            };
        }

        /// <summary>
        /// Dispatches on the runtime class, not on kty: a plain JSonWebKey whose kty says RSA still
        /// ends in the exception below.
        /// </summary>
        public static EllipticCurveOrRsaKey FromGenericKey(JSonWebKey key)
        {
            if (key == null)
            {
                return null;
            }

            if (key is RsaKey rsaKey)
            {
                return FromRsaKey(rsaKey);
            }

            if (key is EllipticCurveKey ecKey)
            {
                return FromEllipticCurveKey(ecKey);
            }

            // The message names both the class and the kty value that arrived.
            throw new ArgumentException($"Unknown key type {key.GetType().Name} with kty {key.Type}.");
        }

        /// <summary>
        /// Reverses the flattening by reading kty, compared ordinally, so Type must be non-null
        /// here since Equals is called on it.
        /// </summary>
        public JSonWebKey AsExplicitType()
        {
            // Exact, case-sensitive match; for example "rsa" in lower case does not match and
            // falls through to the generic key at the end.
            if (Type.Equals("RSA", StringComparison.Ordinal))
            {
                return new RsaKey
                {
                    Type = Type,
                    Algorithm = Algorithm,
                    KeyId = KeyId,
                    KeyUsage = KeyUsage,
                    OktaKeyProtection = OktaKeyProtection,
                    Modulus = Modulus,
                    Exponent = Exponent
                };
            }

            if (Type.Equals("EC", StringComparison.Ordinal))
            {
                return new EllipticCurveKey
                {
                    Type = Type,
                    Algorithm = Algorithm,
                    KeyId = KeyId,
                    KeyUsage = KeyUsage,
                    OktaKeyProtection = OktaKeyProtection,
                    Curve = Curve,
                    X = X,
                    Y = Y
                };
            }

            // Any other kty keeps only the shared members, so any curve or modulus values held
            // here are dropped.
            return new JSonWebKey
            {
                Type = Type,
                Algorithm = Algorithm,
                KeyId = KeyId,
                KeyUsage = KeyUsage,
                OktaKeyProtection = OktaKeyProtection
            };
        }
    }

    [DataContract]
    public class EllipticCurveKey : JSonWebKey
    {
        /// <summary>
        /// Newly constructed instances start with kty set to EC, matching the value AsExplicitType
        /// checks for.
        /// </summary>
        public EllipticCurveKey() : base("EC")
        {
        }

        [DataMember(Name = "crv", EmitDefaultValue = false)]
        public string Curve { get; set; }

        [DataMember(Name = "x", EmitDefaultValue = false)]
        public string X { get; set; }

        [DataMember(Name = "y", EmitDefaultValue = false)]
        public string Y { get; set; }
    }
}
