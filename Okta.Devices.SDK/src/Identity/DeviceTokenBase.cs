using System;
using System.Net.Http.Headers;
using Okta.Devices.SDK.Credentials;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Serialization;

namespace Okta.Devices.SDK.Identity
{
    /// <summary>
    /// Represents device JWT token, like user consent token or device access token
    /// </summary>
    public abstract class DeviceTokenBase<TPayload> : IDeviceToken where TPayload : JsonWebTokenPayload
    {
        /// <summary>
        /// The header value is sent as "SSWS &lt;encoded token&gt;".
        /// </summary>
        private const string TokenScheme = "SSWS";
        private string bodyValue;

        private JsonWebToken<TPayload> token;

        protected DeviceTokenBase(string issuer, string orgUrl, string subject)
        {
            this.Issuer = issuer;
            this.OrgUrl = orgUrl;
            this.Subject = subject;
        }

        /// <summary>
        /// Token type.
        /// </summary>
        protected abstract string TokenType { get; }

        /// <summary>
        /// Issuer claim value
        /// </summary>
        public string Issuer { get; }

        /// <inheritdoc />
        public string OrgUrl { get; }

        /// <summary>
        /// Subject claim value
        /// </summary>
        public string Subject { get; }

        /// <summary>
        /// Encoded token value.
        /// </summary>
        public string Encoded { get; private set; }

        /// <inheritdoc />
        public string EncodedAsBody
        {
            get
            {
                // Computed once and cached, so signing again later does not change the body
                // already returned.
                if (this.bodyValue == null)
                {
                    if (string.IsNullOrEmpty(this.Encoded))
                    {
                        throw new InvalidOperationException("Token is not initialized.");
                    }
                    this.bodyValue = this.GenerateBodyValue();
                }

                return this.bodyValue;
            }
        }

        /// <inheritdoc />
        public AuthenticationHeaderValue AuthorizationHeader => new AuthenticationHeaderValue(TokenScheme, this.Encoded);

        /// <summary>
        /// Token header.
        /// </summary>
        internal JsonWebTokenHeader TokenHeader { get; private set; }

        /// <summary>
        /// Token payload.
        /// </summary>
        internal TPayload TokenPayload { get; private set; }

        /// <summary>
        /// Generates token for the specified credential.
        /// </summary>
        /// <param name="credential">Credential to use.</param>
        internal void Initialize(IDeviceCredentialIdentifier credential)
        {
            // The kid is the credential ID and the algorithm is always RS256.
            this.TokenHeader = new JsonWebTokenHeader(credential.Id, "RS256", this.TokenType);
            this.TokenPayload = this.GeneratePayload(credential);
            this.token = new JsonWebToken<TPayload>(this.TokenHeader, this.TokenPayload);
        }

        internal void CreateSignature(IDeviceCredential credential)
        {
            // Must follow Initialize. Without it the token is null, Encoded stays null, and
            // EncodedAsBody throws.
            this.Encoded = this.token?.EncodeAndSign(credential);
        }

        /// <summary>
        /// Generates token payload object (to be serialized to JSON) with the specified credential ID.
        /// </summary>
        /// <param name="credentialId">Credential ID.</param>
        protected abstract TPayload GeneratePayload(IDeviceCredentialIdentifier credentialId);

        /// <summary>
        /// Generates encoded string to use in request body.
        /// </summary>
        /// <returns></returns>
        protected abstract string GenerateBodyValue();
    }
}
