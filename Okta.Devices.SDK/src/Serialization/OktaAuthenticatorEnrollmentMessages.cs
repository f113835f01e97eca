/*
 * Request and response bodies of the authenticator enrollment API, all data contracts serialized
 * through OktaJsonObject, which writes the runtime type. The POST carries the authenticator id,
 * key, device and methods. The PUT carries only device and methods. The response echoes the
 * enrollment with its id, user and links. Every member sets EmitDefaultValue to false, so a member
 * left null is left out of the JSON rather than written as null.
 */
using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    /// Body of the POST that creates an authenticator enrollment.
    /// </summary>
    [DataContract]
    public class OktaAuthenticatorEnrollmentPostRequestMessage : OktaJsonObject
    {
        [DataMember(Name = "authenticatorId", EmitDefaultValue = false)]
        public string AuthenticatorID { get; set; }

        [DataMember(Name = "key", EmitDefaultValue = false)]
        public string Key { get; set; }

        [DataMember(Name = "device", EmitDefaultValue = false)]
        public OktaAuthenticatorDevice Device { get; set; }

        /// <summary>
        /// A null array is left out of the body, but an empty array is still written, as [].
        /// </summary>
        [DataMember(Name = "methods", EmitDefaultValue = false)]
        public OktaAuthenticatorMethod[] AuthenticatorMethods { get; set; }
    }

    /// <summary>
    /// Body of the PUT that updates an authenticator enrollment.
    /// </summary>
    [DataContract]
    public class OktaAuthenticatorEnrollmentPutRequestMessage : OktaJsonObject
    {
        [DataMember(Name = "device", EmitDefaultValue = false)]
        public OktaAuthenticatorDevice Device { get; set; }

        [DataMember(Name = "methods", EmitDefaultValue = false)]
        public OktaAuthenticatorMethod[] AuthenticatorMethods { get; set; }
    }

    /// <summary>
    /// The enrollment returned for both the POST and the PUT.
    /// </summary>
    [DataContract]
    public class OktaAuthenticatorEnrollmentResponseMessage : OktaJsonObject
    {
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public string AuthenticatorEnrollmentId { get; set; }

        [DataMember(Name = "authenticatorId", EmitDefaultValue = false)]
        public string AuthenticatorID { get; set; }

        [DataMember(Name = "device", EmitDefaultValue = false)]
        public OktaAuthenticatorDevice Device { get; set; }

        [DataMember(Name = "user", EmitDefaultValue = false)]
        public UserInformation User { get; set; }

        [DataMember(Name = "methods", EmitDefaultValue = false)]
        public OktaAuthenticatorMethod[] AuthenticatorMethods { get; set; }

        /// <summary>
        /// Read and written as a JSON object keyed by link name, because OktaJsonObject's
        /// serializer uses the simple dictionary format.
        /// </summary>
        [DataMember(Name = "_links", EmitDefaultValue = false)]
        public OktaObjectLinks Links { get; set; }
    }
}
