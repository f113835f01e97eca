/*
 * Data contracts for the nested parts of an authenticator payload: embedded methods, settings,
 * method entries and their key sets. Enum settings go through string wrapper properties, so the
 * JSON carries each enum's serialized text. OktaAuthenticatorKeys holds a proof-of-possession key
 * plus at most one user verification key. It converts RSA, elliptic curve or generic JSON web keys
 * into the combined EllipticCurveOrRsaKey shape that gets written out.
 */
using Okta.Devices.SDK.Extensions;
using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    [DataContract]
    public class OktaAuthenticatorEmbeddedData
    {
        [DataMember(Name = "methods", EmitDefaultValue = false)]
        public OktaAuthenticatorMethod[] AuthenticatorMethods { get; set; }
    }

    [DataContract]
    public class OktaAuthenticatorSettings
    {
        [DataMember(Name = "appInstanceId", EmitDefaultValue = false)]
        public string AppInstanceID { get; set; }

        /// <summary>
        /// Not serialized itself; UvRequirementString below maps it to the userVerification JSON
        /// value.
        /// </summary>
        public UvRequirementType UvRequirement { get; set; }

        [DataMember(Name = "userVerification", EmitDefaultValue = false)]
        internal string UvRequirementString
        {
            get => UvRequirement.JsonSerialize();
            set => UvRequirement = value.JsonDeserialize<UvRequirementType>();
        }

        [DataMember(Name = "userVerificationMethods", EmitDefaultValue = false)]
        public string[] UserVerificationMethods { get; set; }
    }

    /// <summary>
    /// One entry of the embedded methods array; its settings and keys use the protocol settings and
    /// key set types.
    /// </summary>
    [DataContract]
    public class OktaAuthenticatorMethod
    {
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public string Id { get; set; }

        [DataMember(Name = "type", EmitDefaultValue = false)]
        public string Type { get; set; }

        [DataMember(Name = "status", EmitDefaultValue = false)]
        public string Status { get; set; }

        [DataMember(Name = "settings", EmitDefaultValue = false)]
        public OktaAuthenticatorTypeProtocolSettings Settings { get; set; }

        [DataMember(Name = "keys", EmitDefaultValue = false)]
        public OktaAuthenticatorKeys Keys { get; set; }

        [DataMember(Name = "createdDate", EmitDefaultValue = false)]
        public string CreatedDate { get; set; }

        [DataMember(Name = "createdBy", EmitDefaultValue = false)]
        public string CreatedBy { get; set; }

        [DataMember(Name = "lastUpdated", EmitDefaultValue = false)]
        public string LastUpdated { get; set; }

        [DataMember(Name = "updatedBy", EmitDefaultValue = false)]
        public string UpdatedBy { get; set; }
    }

    [DataContract]
    public class OktaAuthenticatorKeys
    {
        public OktaAuthenticatorKeys()
        {
        }

        /// <summary>
        /// When both user verification keys are given, only the bio-or-PIN key is kept and the
        /// plain one is dropped. A null proof-of-possession key leaves ProofOfPossession null,
        /// because FromRsaKey returns null for null input.
        /// </summary>
        public OktaAuthenticatorKeys(RsaKey proofOfPossessionKey, RsaKey userVerificationKey = null, RsaKey uvBioOrPinKey = null)
        {
            ProofOfPossession = EllipticCurveOrRsaKey.FromRsaKey(proofOfPossessionKey);
            if (uvBioOrPinKey != null)
            {
                UserVerificationBioOrPin = EllipticCurveOrRsaKey.FromRsaKey(uvBioOrPinKey);
            }
            else if (userVerificationKey != null)
            {
                UserVerification = EllipticCurveOrRsaKey.FromRsaKey(userVerificationKey);
            }
        }

        /// <summary>
        /// Uses the same selection rule as the RSA overload, with the elliptic curve conversion.
        /// </summary>
        public OktaAuthenticatorKeys(EllipticCurveKey proofOfPossessionKey, EllipticCurveKey userVerificationKey = null, EllipticCurveKey uvBioOrPinKey = null)
        {
            ProofOfPossession = EllipticCurveOrRsaKey.FromEllipticCurveKey(proofOfPossessionKey);
            if (uvBioOrPinKey != null)
            {
                UserVerificationBioOrPin = EllipticCurveOrRsaKey.FromEllipticCurveKey(uvBioOrPinKey);
            }
            else if (userVerificationKey != null)
            {
                UserVerification = EllipticCurveOrRsaKey.FromEllipticCurveKey(userVerificationKey);
            }
        }

        /// <summary>
        /// Takes keys whose concrete class is not known statically; FromGenericKey throws
        /// ArgumentException for any key that is neither RsaKey nor EllipticCurveKey.
        /// </summary>
        internal OktaAuthenticatorKeys(JSonWebKey proofOfPossessionKey, JSonWebKey userVerificationKey = null, JSonWebKey uvBioOrPinKey = null)
        {
            ProofOfPossession = EllipticCurveOrRsaKey.FromGenericKey(proofOfPossessionKey);
            if (uvBioOrPinKey != null)
            {
                UserVerificationBioOrPin = EllipticCurveOrRsaKey.FromGenericKey(uvBioOrPinKey);
            }
            else if (userVerificationKey != null)
            {
                UserVerification = EllipticCurveOrRsaKey.FromGenericKey(userVerificationKey);
            }
        }

        [DataMember(Name = "proofOfPossession", EmitDefaultValue = false)]
        public EllipticCurveOrRsaKey ProofOfPossession { get; set; }

        /// <summary>
        /// EmitDefaultValue = true here and on the next member, so an unset user verification key
        /// is written as an explicit null. A null proofOfPossession, by contrast, is left out of
        /// the JSON.
        /// </summary>
        [DataMember(Name = "userVerification", EmitDefaultValue = true)]
        public EllipticCurveOrRsaKey UserVerification { get; set; }

        [DataMember(Name = "userVerificationBioOrPin", EmitDefaultValue = true)]
        public EllipticCurveOrRsaKey UserVerificationBioOrPin { get; set; }
    }
}
