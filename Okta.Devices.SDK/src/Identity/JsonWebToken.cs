using System;
using System.Threading.Tasks;
using Okta.Devices.SDK.Credentials;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Serialization;

namespace Okta.Devices.SDK.Identity
{
    /// <summary>
    /// Represents a JSON Web token as used by Okta. 
    /// </summary>
    /// 
    /// <typeparam name="T">The type of authn server token payload deserialized from the JWT.</typeparam>
    /// <remarks>
    /// Declares only a limited set of attributes and methods needed for the SDK.
    /// </remarks>
    internal class JsonWebToken<T> where T : JsonWebTokenPayload
    {
        /// <summary>
        /// Initializes new instance of <see cref="JsonWebToken{T}"/>
        /// </summary>
        public JsonWebToken()
        {
        }

        /// <summary>
        /// Initializes new instance of <see cref="JsonWebToken{T}"/> with the provided header and payload.
        /// </summary>
        /// <param name="header">Header of the JWT.</param>
        /// <param name="payload">Body of the token.</param>
        /// <exception cref="ArgumentNullException">
        /// At least one of the required values was not provided.
        /// </exception>
        public JsonWebToken(JsonWebTokenHeader header, T payload)
        {
            header.EnsureNotNull(nameof(header));
            payload.EnsureNotNull(nameof(payload));

            this.Header = header;
            this.Payload = payload;
        }

        /// <summary>
        /// Gets or sets the header.
        /// </summary>
        /// <value>The header.</value>
        public JsonWebTokenHeader Header { get; set; }

        /// <summary>
        /// Gets or sets the payload.
        /// </summary>
        /// <value>The payload.</value>
        public T Payload { get; set; }

        /// <summary>
        /// Converts this instance to a string in protected form (encoded and possibly signed). 
        /// </summary>
        /// <param name="credential">The credential to use for signing the token.</param>
        /// <returns>A string representation of this JWT instance.</returns>
        public string EncodeAndSign(ISigningCredential credential)
        {
            OktaAuthenticator.Logger.WriteInfoEx($"Creating token of type {typeof(T).Name} with credential {credential.Id}");
            var header = this.GetEncodedHeader();
            var payload = this.GetEncodedPayload();

            var token = $"{header}.{payload}";

            var tokenDataBytes = System.Text.Encoding.UTF8.GetBytes(token);

            var tokenSignature = credential.HashAndSignData(tokenDataBytes,
                GetAlgorithm());

            return $"{token}.{tokenSignature.ToUrlSafeBase64NoPadding()}";
        }

        /// <summary>
        /// Decodes and verifies signature of the specified token.
        /// </summary>
        /// <param name="base64Token">An authn server token.</param>
        /// <param name="validatorFactory">Validator factory to use.</param>
        /// <returns>The validation status of the token.</returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="base64Token"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// <paramref name="base64Token"/> is <see cref="string.Empty"/>.
        /// </exception>
        public async Task<TokenValidationStatus> VerifyAndDecodeAsync(string base64Token,
            IJsonWebTokenValidatorFactory<T> validatorFactory)
        {
            base64Token.EnsureNotNullOrBlank(nameof(base64Token));
            validatorFactory.EnsureNotNull(nameof(validatorFactory));
            OktaAuthenticator.Logger.WriteInfoEx($"Start decoding JWT of type {typeof(T).Name}");

            var tokenElements = base64Token.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries);
            if (tokenElements.Length != 3)
            {
                OktaAuthenticator.Logger.WriteWarningEx($"Supplied token has unexpected {tokenElements.Length} parts");
                return TokenValidationStatus.InvalidFormat;
            }

            var header = OktaJsonObject.Deserialize<JsonWebTokenHeader>(tokenElements[0].FromUrlSafeBase64());
            var payload = this.DeserializePayload(tokenElements[1].FromUrlSafeBase64(), header.Type);
            if (payload == null)
            {
                OktaAuthenticator.Logger.WriteWarningEx($"Failed to deserialize payload of {header.Type} token.");
                return TokenValidationStatus.InvalidPayload;
            }

            var validator = validatorFactory.GetValidator(header, payload);
            if (validator == null)
            {
                return TokenValidationStatus.CannotValidate;
            }

            var validationStatus = await validator.VerifySignatureAsync(tokenElements[0], tokenElements[1], tokenElements[2],
                header.KeyId, header.Algorithm).ConfigureAwait(false);
            if (validationStatus != TokenValidationStatus.Success)
            {
                return validationStatus;
            }

            validationStatus = validator.VerifyClaims(payload);
            if (validationStatus != TokenValidationStatus.Success)
            {
                return validationStatus;
            }

            this.Header = header;
            this.Payload = payload;

            return TokenValidationStatus.Success;
        }

        /// <summary>
        /// Deserializes payload of the specified type from JSON format.
        /// </summary>
        /// <remarks>
        /// For DeviceChallengeTokenRequestPayload we need to check other parameters before we can deserialize it, overriding
        /// this function to point it to the correct payload deserializer for other JsonWebToken types.
        /// </remarks>
        /// <param name="payload">Array of bytes.</param>
        /// <param name="tokenType"><c>typ</c> property value from the token header.</param>
        /// <returns>Deserialized payload.</returns>
        protected virtual T DeserializePayload(byte[] payload, string tokenType)
        {
            return OktaJsonObject.Deserialize<T>(payload);
        }

        /// <summary>
        /// Determine hash algorithm to use from the Key algorithm
        /// </summary>
        /// <returns>SHA256</returns>
        private string GetAlgorithm()
        {
            var alg = this.Header.Algorithm;
            if (alg == "RS256" || alg == "ECDSA_P256")
            {
                return "SHA256";
            }
            else
            {
                throw new OktaException("Unable to identify hashing algorithm for key algorithm " + this.Header.Algorithm);
            }
        }

        private string GetEncodedHeader()
        {
            return this.Serialize(this.Header);
        }

        private string GetEncodedPayload()
        {
            return this.Serialize(this.Payload);
        }

        private string Serialize<TValue>(TValue value)
        {
            return OktaJsonObject.Serialize(value, typeof(TValue)).ToUrlSafeBase64NoPadding();
        }
    }
}
