using Okta.Devices.SDK.Serialization;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    ///     Represents the Json object for the Json Web Token payload 
    ///     sent as challenge response by Okta Verify for an incoming device bound authentication challenge.
    /// </summary>
    [DataContract]
    internal class DeviceChallengeTokenResponsePayload : JsonWebTokenPayload
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="DeviceChallengeTokenResponsePayload"/> class.
        /// </summary>
        public DeviceChallengeTokenResponsePayload() :
            base()
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="DeviceChallengeTokenResponsePayload"/> class.
        /// </summary>
        /// <param name="userId">
        ///     The enrollment id of user's current session on authenticator to set for parameter <see cref="JsonWebTokenPayload.Subject"/>.
        /// </param>
        /// <param name="enrollmentId">
        ///     The enrollment id of user's current session on authenticator to set for parameter <see cref="JsonWebTokenPayload.Issuer"/>.
        /// </param>
        /// <param name="audience">
        ///     The intended audience of the challenge response <see cref="JsonWebTokenPayload.Audience"/>.
        /// </param>
        /// <param name="id">
        ///     The id value to set for property to <see cref="JsonWebTokenPayload.Id"/>.
        /// </param>
        /// <param name="issuedAt">
        ///     The UTC timestamp to record as date of issuance for parameter <see cref="JsonWebTokenPayload.IssuedAt"/>.
        /// </param>
        /// <param name="validSeconds">
        ///     The validity of the token in number of seconds to set into parameter <see cref="JsonWebTokenPayload.ExpirationTime"/>.
        /// </param>
        /// <param name="backDatingSeconds">
        ///     The back dating in number of seconds to set into parameter <see cref="JsonWebTokenPayload.NotBefore"/>.
        /// </param>
        public DeviceChallengeTokenResponsePayload(string userId, string enrollmentId, string audience, string id = null, DateTime? issuedAt = null, int validSeconds = DefaultTokenValiditySeconds,
            int backDatingSeconds = DefaultTokenBackDatingSeconds) :
            base(userId, enrollmentId, audience, id, issuedAt, validSeconds, backDatingSeconds)
        {
        }

        /// <summary>
        ///     Gets or sets transaction id in the response.
        /// </summary>
        [DataMember(Name = "tx", EmitDefaultValue = false)]
        public string TransactionId { get; set; }

        /// <summary>
        ///     Gets or sets nonce the in response.
        /// </summary>
        [DataMember(Name = "nonce", EmitDefaultValue = false)]
        public string Nonce { get; set; }

        /// <summary>
        ///     Gets or sets method enrollment id in the response for a specific method enrollment on Okta Verify (ex. Touch Login).
        /// </summary>
        [DataMember(Name = "methodEnrollmentId", EmitDefaultValue = false)]
        public string MethodEnrollmentId { get; set; }

        /// <summary>
        ///     Gets or sets key type in the response.
        /// </summary>
        [DataMember(Name = "keyType", EmitDefaultValue = false)]
        public string KeyType { get; set; }

        /// <summary>
        ///     Gets or sets the device signals returned when responding to the challenge.
        /// </summary>
        [DataMember(Name = "deviceSignals", EmitDefaultValue = false)]
        public IDictionary<string, object> Signals { get; set; }

        /// <summary>
        ///     Gets or sets the integration signals requested when responding to the challenge.
        /// </summary>
        [DataMember(Name = "integrations", EmitDefaultValue = false)]
        public PluginSignal[] IntegrationSignals { get; set; }

        /// <summary>
        ///     Gets or sets the names of the authentication methods used to respond to the challenge.
        /// </summary>
        [DataMember(Name = "amr", EmitDefaultValue = false)]
        public string[] AuthenticationMethods { get; set; }

        /// <summary>
        ///     Gets or sets the context included in the response for caller details.
        /// </summary>
        [DataMember(Name = "challengeResponseContext", EmitDefaultValue = false)]
        public DeviceChallengeResponseContext Context { get; set; }
    }
}
