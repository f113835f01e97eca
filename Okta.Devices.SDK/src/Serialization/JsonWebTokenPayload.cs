using Okta.Devices.SDK.Extensions;
using System;
using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    ///     Standard base for Json Web Token payload.
    /// </summary>
    [DataContract]
    public abstract class JsonWebTokenPayload
    {
        /// <summary>
        /// Default validity and back dating are both 150 seconds, giving a window of 300 seconds
        /// centred on the issue time.
        /// </summary>
        protected const int DefaultTokenValiditySeconds = 150;
        protected const int DefaultTokenBackDatingSeconds = 150;

        /// <summary>
        ///     Initializes a new instance of the <see cref="JsonWebTokenPayload"/> class.
        /// </summary>
        public JsonWebTokenPayload()
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="JsonWebTokenPayload"/> class.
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
        public JsonWebTokenPayload(string subject, string issuer, string audience, string id = null, DateTime? issuedAt = null, int validSeconds = DefaultTokenValiditySeconds,
            int backDatingSeconds = DefaultTokenBackDatingSeconds)
        {
            // A fresh GUID is generated when no id is supplied, so two payloads built without an
            // id never share a "jti".
            Id = id ?? Guid.NewGuid().ToString();
            Subject = subject;
            Issuer = issuer;
            Audience = audience;
            // All three times are whole Unix seconds derived from one issue time; a
            // caller-supplied issuedAt should be UTC.
            IssuedAt = (issuedAt ?? DateTime.UtcNow).JsonSerialize();
            // Example: issued at 1000 with the defaults gives nbf 850 and exp 1150. Back dating
            // tolerates a verifier whose clock runs behind.
            NotBefore = IssuedAt - backDatingSeconds;
            ExpirationTime = IssuedAt + validSeconds;
        }

        /// <summary>
        ///     Gets or sets the unique ID of the token.
        /// </summary>
        [DataMember(Name = "jti", EmitDefaultValue = false)]
        public string Id { get; set; }

        /// <summary>
        ///     Gets or sets the issuer of the token.
        /// </summary>
        [DataMember(Name = "iss", EmitDefaultValue = false)]
        public string Issuer { get; set; }

        /// <summary>
        ///     Gets or sets the audience of the token.
        /// </summary>
        [DataMember(Name = "aud", EmitDefaultValue = false)]
        public string Audience { get; set; }

        /// <summary>
        ///     Gets or sets the subject of the token.
        /// </summary>
        [DataMember(Name = "sub", EmitDefaultValue = false)]
        public string Subject { get; set; }

        /// <summary>
        ///     Gets or sets the issued at date of the token.
        /// </summary>
        [DataMember(Name = "iat", EmitDefaultValue = false)]
        public long IssuedAt { get; set; }

        /// <summary>
        ///     Gets or sets the not before time of the token in unix timestamp format.
        /// </summary>
        [DataMember(Name = "nbf", EmitDefaultValue = false)]
        public long NotBefore { get; set; }

        /// <summary>
        ///     Gets or sets the expiration date of the token in unix timestamp format.
        /// </summary>
        [DataMember(Name = "exp", EmitDefaultValue = false)]
        public long ExpirationTime { get; set; }
    }
}
