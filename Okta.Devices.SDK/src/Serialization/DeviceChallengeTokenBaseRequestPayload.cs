using System;
using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    ///     Represents the base Json object for the Json Web Token payload 
    ///     sent as challenge request by Okta service to invoke Device Bound Authentication.
    /// </summary>
    [DataContract]
    public class DeviceChallengeTokenBaseRequestPayload : JsonWebTokenPayload
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="DeviceChallengeTokenBaseRequestPayload"/> class.
        /// </summary>
        public DeviceChallengeTokenBaseRequestPayload() : 
            base()
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="DeviceChallengeTokenBaseRequestPayload"/> class.
        /// </summary>
        /// <param name="subject">
        ///     The subject value to set for parameter <see cref="JsonWebTokenPayload.Subject"/>.
        /// </param>
        /// <param name="issuer">
        ///     The issuer value to set for property <see cref="JsonWebTokenPayload.Issuer"/>.
        /// </param>
        /// <param name="audience">
        ///     The audience value to set for property <see cref="JsonWebTokenPayload.Audience"/>.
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
        public DeviceChallengeTokenBaseRequestPayload(string subject, string issuer, string audience, string id = null, DateTime? issuedAt = null, 
            int validSeconds = DefaultTokenValiditySeconds, int backDatingSeconds = DefaultTokenBackDatingSeconds) : 
            base(subject, issuer, audience, id, issuedAt, validSeconds, backDatingSeconds)
        {
        }

        /// <summary>
        ///     Gets or sets transaction id in the request.
        /// </summary>
        [DataMember(Name = "transactionId", EmitDefaultValue = false)]
        public string TransactionId { get; set; }

        /// <summary>
        ///     Gets or sets organization id in the request.
        /// </summary>
        [DataMember(Name = "orgId", EmitDefaultValue = false)]
        public string OrgId { get; set; }

        /// <summary>
        ///     Gets or sets key types in the request.
        /// </summary>
        [DataMember(Name = "keyTypes", EmitDefaultValue = false)]
        public string[] KeyTypes { get; set; }

        /// <summary>
        ///     Gets or sets method enrollment id in the request.
        /// </summary>
        [DataMember(Name = "methodEnrollmentId", EmitDefaultValue = false)]
        public string MethodEnrollmentId { get; set; }
    }
}
