/*
 * Adds a "kid" key identifier to the base JSON web token payload; the full constructor forwards
 * every other claim and the timing defaults to the base, then sets the key id.
 */
using System;
using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    [DataContract]
    internal class DeviceKeyTokenPayload : JsonWebTokenPayload
    {
        public DeviceKeyTokenPayload()
        {
        }

        public DeviceKeyTokenPayload(string subject, string issuer, string audience, string keyId, string id = null, DateTime? issuedAt = default, int validSeconds = DefaultTokenValiditySeconds, int backDatingSeconds = DefaultTokenBackDatingSeconds)
            : base(subject, issuer, audience,  id, issuedAt, validSeconds, backDatingSeconds)
        {
            KeyId = keyId;
        }

        /// <summary>
        /// A null key id is left out of the serialized payload.
        /// </summary>
        [DataMember(Name = "kid", EmitDefaultValue = false)]
        public string KeyId { get; set; }
    }
}
