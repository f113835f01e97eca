using System;
using System.Runtime.Serialization;
using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    /// Payload for a management hint token; it adds a nonce and the background check outcome to the standard claims.
    /// </summary>
    [DataContract]
    internal class ManagementHintTokenPayload : JsonWebTokenPayload
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="ManagementHintTokenPayload"/> class.
        /// </summary>
        public ManagementHintTokenPayload()
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="ManagementHintTokenPayload"/> class.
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
        /// <param name="nonce">
        ///     The nonce value to set for parameter <see cref="ManagementHintTokenPayload.Nonce"/>.
        /// </param>
        /// <param name="backgroundCheckResult">
        ///     The background check result to set for parameter <see cref="ManagementHintTokenPayload.BackgroundCheckResult"/>.
        /// </param>
        /// <param name="backgroundCheckValidUntil">
        ///     The UTC time until which the background check result holds, for parameter <see cref="ManagementHintTokenPayload.BackgroundCheckValidUntil"/>.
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
        public ManagementHintTokenPayload(string subject, string issuer, string audience, string nonce,
                                          string backgroundCheckResult = default, DateTime? backgroundCheckValidUntil = default,
                                          string id = default, DateTime? issuedAt = default, int validSeconds = DefaultTokenValiditySeconds, int backDatingSeconds = DefaultTokenBackDatingSeconds) : 
            base(subject, issuer, audience, id, issuedAt, validSeconds, backDatingSeconds)
        {
            // A null nonce is left out of the JSON because EmitDefaultValue is false.
            Nonce = nonce;
            BackgroundCheckResult = backgroundCheckResult;
            BackgroundCheckValidUntil = backgroundCheckValidUntil?.JsonSerialize();
        }

        /// <summary>
        /// Serialized as "nonce"; omitted entirely when null.
        /// </summary>
        [DataMember(Name = "nonce", EmitDefaultValue = false)]
        public string Nonce { get; set; }

        /// <summary>
        /// Serialized as "backgroundCheckResult"; omitted entirely when null.
        /// </summary>
        [DataMember(Name = "backgroundCheckResult", EmitDefaultValue = false)]
        public string BackgroundCheckResult { get; set; }

        /// <summary>
        /// Serialized as "backgroundCheckValidUntil" in whole Unix seconds; omitted entirely when null.
        /// </summary>
        [DataMember(Name = "backgroundCheckValidUntil", EmitDefaultValue = false)]
        public long? BackgroundCheckValidUntil { get; set; }
    }
}
