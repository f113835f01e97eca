/*
 * Verifies RS256 signatures on compact web tokens. The signing key comes from the key id through a
 * subclass lookup; the RSA public key is built from its URL-safe Base64 modulus and exponent, and
 * the PKCS#1 signature over the SHA-256 hash of "header.payload" is checked.
 */
namespace Okta.Devices.SDK.Identity
{
    using System.Threading.Tasks;
    using Extensions;
    using Serialization;
    using System.Security.Cryptography;

    internal abstract class RsaWebTokenValidator<T> : JsonWebTokenValidator<T>
        where T : JsonWebTokenPayload
    {
        public override async Task<TokenValidationStatus> VerifySignatureAsync(
            string header,
            string payload,
            string signature,
            string keyId,
            string algorithm)
        {
            header.EnsureNotNullOrBlank(nameof(header));
            payload.EnsureNotNullOrBlank(nameof(payload));
            signature.EnsureNotNullOrBlank(nameof(signature));
            keyId.EnsureNotNullOrBlank(nameof(keyId));
            algorithm.EnsureNotNullOrBlank(nameof(algorithm));

            // Exact, case-sensitive match, so "rs256" or any other algorithm is rejected before a
            // key is looked up.
            if (algorithm != "RS256")
            {
                OktaAuthenticator.Logger.WriteWarningEx(
                    $"Unsupported signature algorithm {algorithm} for token {header}");
                return TokenValidationStatus.UnsupportedSignatureAlgorithm;
            }

            // A null key from the subclass means the key id is unknown and gives
            // UnknownSigningKey.
            RsaKey key = await GetSingingKeyAsync(keyId).ConfigureAwait(false);

            if (key == null)
            {
                OktaAuthenticator.Logger.WriteWarningEx($"Unknown signing key {key} for token {header}");
                return TokenValidationStatus.UnknownSigningKey;
            }

            RSAParameters rsaParameters = new RSAParameters
            {
                Modulus = key.Modulus.FromUrlSafeBase64(),
                Exponent = key.Exponent.FromUrlSafeBase64()
            };

            using (RSACryptoServiceProvider provider = new RSACryptoServiceProvider())
            {
                // The signed input is the encoded header and payload joined by a dot, hashed with
                // SHA-256 to match the hash algorithm set on the deformatter below.
                byte[] hashedData = EncodingExtensions.CreateSha256Hash($"{header}.{payload}");
                provider.ImportParameters(rsaParameters);

                RSAPKCS1SignatureDeformatter rsaDeformatter = new RSAPKCS1SignatureDeformatter(provider);
                rsaDeformatter.SetHashAlgorithm("SHA256");

                OktaAuthenticator.Logger.WriteDebugEx($"Validating token {header} with RSA provider.");
                // The signature segment is URL-safe Base64 and must be decoded to raw bytes before
                // it is verified.
                if (rsaDeformatter.VerifySignature(hashedData, signature.FromUrlSafeBase64()) == false)
                {
                    OktaAuthenticator.Logger.WriteWarningEx(
                        $"Failed to validated signature for token with keyId {keyId}");
                    return TokenValidationStatus.InvalidSignature;
                }
            }

            OktaAuthenticator.Logger.WriteInfoEx(
                $"Successfully validated signature for token with keyId {keyId}");
            return TokenValidationStatus.Success;
        }

        /// <summary>
        /// Subclasses resolve the key id to an RSA public key, or return null when it is not known.
        /// </summary>
        protected abstract Task<RsaKey> GetSingingKeyAsync(string keyId);
    }
}
