using Okta.Devices.SDK.Extensions;
using System;
using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    ///     Represents the Json object for the Json Web Token payload 
    ///     sent as challenge request by Okta service to invoke Device Bound Authentication.
    /// </summary>
    [DataContract]
    internal class DeviceChallengeTokenRequestPayload : DeviceChallengeTokenBaseRequestPayload
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="DeviceChallengeTokenRequestPayload"/> class.
        /// </summary>
        public DeviceChallengeTokenRequestPayload() : 
            base()
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="DeviceChallengeTokenRequestPayload"/> class.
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
        public DeviceChallengeTokenRequestPayload(string subject, string issuer, string audience, string id = null, DateTime? issuedAt = null, int validSeconds = DefaultTokenValiditySeconds,
            int backDatingSeconds = DefaultTokenBackDatingSeconds) : 
            base(subject, issuer, audience, id, issuedAt, validSeconds, backDatingSeconds)
        {
        }

        /// <summary>
        ///     Gets or sets nonce the in request.
        /// </summary>
        [DataMember(Name = "nonce")]
        public string Nonce { get; set; }

        /// <summary>
        ///     Gets or sets the URL on which the challenge response is expected.
        /// </summary>
        [DataMember(Name = "verificationUri", EmitDefaultValue = false)]
        public string VerificationUri { get; set; }

        /// <summary>
        ///     Gets or sets the device signals requested when responding to the challenge.
        /// </summary>
        [DataMember(Name = "signals", EmitDefaultValue = false)]
        public string[] Signals { get; set; }

        /// <summary>
        ///     Gets or sets the integrations requested when responding to the challenge.
        /// </summary>
        [DataMember(Name = "integrations", EmitDefaultValue = false)]
        public DeviceChallengeIntegration[] Integrations { get; set; }

        /// <summary>
        ///     Gets or sets the signal providres (often endpoint security vendors) requested when responding to the challenge.
        /// </summary>
        [DataMember(Name = "signalProviders", EmitDefaultValue = false)]
        public DeviceChallengeIntegration[] SignalProviders { get; set; }

        /// <summary>
        ///     Gets or sets selected certificate authorities capable of brokering MDM signals using X509 certificate-based attestations.
        /// </summary>
        [DataMember(Name = "mdmAttestationIssuers", EmitDefaultValue = false)]
        public CertificateIssuerInfo[] MdmAttestationIssuers { get; set; }

        /// <summary>
        ///     Gets or sets the name of the app or flow this challenge is coming from.
        /// </summary>
        [DataMember(Name = "appInstanceName", EmitDefaultValue = false)]
        public string AppName { get; set; }

        /// <summary>
        ///     Gets or sets the challenge method for which the verify url is being requested.
        /// </summary>
        [DataMember(Name = "method", EmitDefaultValue = false)]
        public string Method { get; set; }

        /// <summary>
        ///     Gets or sets the version of the challenge (1), for formatting information sent in the challenge.
        /// </summary>
        [DataMember(Name = "ver", EmitDefaultValue = false)]
        public string Version { get; set; }

        /// <summary>
        ///     Gets or sets the reference from which the request originated.
        /// </summary>
        [DataMember(Name = "requestReferrer", EmitDefaultValue = false)]
        public string RequestReferrer { get; set; }

        /// <summary>
        /// Omitted from the JSON when null.
        /// </summary>
        [DataMember(Name = "userId", EmitDefaultValue = false)]
        public string UserId { get; set; }

        [DataMember(Name = "loginHint", EmitDefaultValue = false)]
        public string LoginHint { get; set; }

        /// <summary>
        ///     Gets or sets Okta's preferred user mediation before responding to a challenge
        /// </summary>
        public UserMediationType UserMediation { get; set; }

        /// <summary>
        /// UserMediation itself is not serialized; this string is the wire form under
        /// "userMediation".
        /// </summary>
        [DataMember(Name = "userMediation", EmitDefaultValue = false)]
        public string UserMediationString
        {
            // The getter serializes whatever the enum holds, including its default value.
            get => UserMediation.JsonSerialize();
            set => UserMediation = value.JsonDeserialize<UserMediationType>();
        }

        /// <summary>
        ///     Gets or sets the user verification setting.
        /// </summary>
        public UserVerificationType UserVerification { get; set; }

        /// <summary>
        /// UserVerification is serialized only through this string under "userVerification".
        /// </summary>
        [DataMember(Name = "userVerification", EmitDefaultValue = false)]
        public string UserVerificationString
        {
            get => UserVerification.JsonSerialize();

            // Deserializing the string overwrites the enum value.
            set => UserVerification = value.JsonDeserialize<UserVerificationType>();
        }
    }
}
