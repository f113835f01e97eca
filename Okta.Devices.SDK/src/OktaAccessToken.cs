using System;
using System.Net.Http.Headers;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// A representation of an encoded access token required to make calls to the Okta management APIs.
    /// </summary>
    public class OktaAccessToken : IDeviceToken
    {
        private const string TokenType = "Bearer";

        /// <summary>
        /// Creates an <see cref="OktaAccessToken"/> instance.
        /// </summary>
        /// <param name="token">The encoded String representation of the Okta access token.</param>
        public OktaAccessToken(string token)
        {
            // Stored as given, with no validation of the token format.
            TokenValue = token;
        }

        /// <summary>
        /// The encoded String representation of the Okta access token.
        /// </summary>
        public string TokenValue { get; private set; }

        /// <summary>
        /// A value suitable to be used as an Authroization header.
        /// </summary>
        /// <seealso cref="AuthenticationHeaderValue"/>
        public AuthenticationHeaderValue AuthorizationHeader => new AuthenticationHeaderValue(
                OktaAccessToken.TokenType, this.TokenValue);

        /// <summary>
        /// An encoded string value complete with token type and the encoded access token.
        /// </summary>
        /// <example>
        /// <code>
        /// string encodedToken = token.Encoded;
        /// </code>
        /// </example>
        public string Encoded
        {
            get
            {
                // Example: token "a.b.c" gives "Bearer a.b.c".
                return OktaAccessToken.TokenType + " " + this.TokenValue;
            }
        }

        /// <inheritdoc/>
        public string EncodedAsBody
        {
            get
            {
                throw new NotSupportedException("OktaAccessToken only supports header generation");
            }
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            if (string.IsNullOrWhiteSpace(TokenValue))
            {
                return "<Empty Token>";
            }

            // A JWT is in the form of "header.payload.signature"
            var encodedParts = TokenValue.Split('.');
            if (encodedParts.Length != 3)
            {
                return "<Invalid Token>";
            }

            // The signature part is left out, so logs show only header and payload. Example:
            // "h.p.s" gives "h.p".
            return $"{encodedParts[0]}.{encodedParts[1]}";
        }
    }
}
