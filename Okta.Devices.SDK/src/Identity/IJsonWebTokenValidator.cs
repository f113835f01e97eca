using System.Threading.Tasks;
using Okta.Devices.SDK.Serialization;

namespace Okta.Devices.SDK.Identity
{
    /// <summary>
    /// Interface for json web token validation.
    /// </summary>
    /// <typeparam name="T">Json Web Token Claims type</typeparam>
    public interface IJsonWebTokenValidator<T>
        where T : JsonWebTokenPayload
    {
        /// <summary>
        /// Verify the signature of the Jsonm Web Toekn.
        /// </summary>
        /// <param name="header">Base64url Jwt token header</param>
        /// <param name="payload">Base64url Jwt token payload</param>
        /// <param name="signature">Base64url Jwt token signature</param>
        /// <param name="keyId">JWK key identifier. Maps to the underlying platform resource.</param>
        /// <param name="algorithm">Signature Algorithm</param>
        /// <returns>True if the signature is valid, false otherwise.</returns>
        Task<TokenValidationStatus> VerifySignatureAsync(string header, string payload, string signature, string keyId, string algorithm);

        /// <summary>
        /// Verify the token claims.
        /// </summary>
        /// <param name="payload">Identity Payload instance.</param>
        /// <returns>True if the claims are valid, false otherwise.</returns>
        TokenValidationStatus VerifyClaims(T payload);
    }
}
