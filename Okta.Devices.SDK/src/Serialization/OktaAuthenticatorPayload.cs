/*
 * JSON contract for an authenticator record, holding its identifiers, status, name, settings,
 * embedded methods and links. The authenticator type enum is not serialized directly. The internal
 * TypeString property converts it to and from its JSON text through the extension helpers.
 * AuthenticatorMethods reads its values through the embedded data block.
 */
using Okta.Devices.SDK.Extensions;
using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    [DataContract]
    public class OktaAuthenticatorPayload : OktaJsonObject
    {
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public string Id { get; set; }

        [DataMember(Name = "key", EmitDefaultValue = false)]
        public string Key { get; set; }

        /// <summary>
        /// Not a data member; it reaches JSON only through TypeString.
        /// </summary>
        public AuthenticatorType Type { get; set; }

        [DataMember(Name = "status", EmitDefaultValue = false)]
        public string Status { get; set; }

        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Name = "created", EmitDefaultValue = false)]
        public string CreatedDateString { get; set; }

        [DataMember(Name = "lastUpdated", EmitDefaultValue = false)]
        public string UpdatedDateString { get; set; }

        /// <summary>
        /// Unlike the other members this one lacks EmitDefaultValue = false, so a null settings
        /// object is still written out as a key with a null value.
        /// </summary>
        [DataMember(Name = "settings")]
        public OktaAuthenticatorSettings AuthenticatorSettings { get; set; }

        [DataMember(Name = "_embedded", EmitDefaultValue = false)]
        public OktaAuthenticatorEmbeddedData EmbeddedData { get; set; }

        [DataMember(Name = "_links", EmitDefaultValue = false)]
        public OktaObjectLinks Links { get; set; }

        /// <summary>
        /// Yields null when the _embedded block was absent, instead of throwing.
        /// </summary>
        public OktaAuthenticatorMethod[] AuthenticatorMethods => EmbeddedData?.AuthenticatorMethods;

        [DataMember(Name = "type", EmitDefaultValue = false)]
        internal string TypeString
        {
            get => Type.JsonSerialize();
            set => Type = value.JsonDeserialize<AuthenticatorType>();
        }
    }
}
