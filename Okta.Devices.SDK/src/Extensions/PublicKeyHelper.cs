using System.Linq;

namespace Okta.Devices.SDK.Extensions
{
    /// <summary>
    /// Compares public keys for certificate pinning.
    /// </summary>
    public static class PublicKeyHelper
    {
        /// <summary>
        /// Checks whether two public keys, encoded as the given algorithm encodes them
        /// (X509Certificate.GetPublicKey), are the same key.
        /// </summary>
        /// <param name="publicKeyAlgorithm">The key algorithm, as X509Certificate.GetKeyAlgorithm gives it.</param>
        /// <param name="publicKey">A public key.</param>
        /// <param name="otherPublicKey">The public key to compare with.</param>
        /// <returns>True when both keys are present and their encodings are equal.</returns>
        public static bool IsPublicKeyMatch(string publicKeyAlgorithm, byte[] publicKey, byte[] otherPublicKey)
        {
            // One algorithm has one encoding of a key, so equal keys have equal bytes.
            return publicKey != null && otherPublicKey != null && publicKey.SequenceEqual(otherPublicKey);
        }
    }
}
