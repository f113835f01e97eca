using System.Diagnostics.CodeAnalysis;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Windows.Native.Interop;

namespace Okta.Devices.SDK.Windows.Crypto
{
    /// <summary>
    /// Utilities for performing various cryptographic operations.
    /// </summary>
    public static class CryptoHelpers
    {
        /// <summary>
        /// Generates an ECDH key pair.
        /// </summary>
        /// <returns>A tuple containing the private key and public key blob.</returns>
        [SuppressMessage("Design", "CA1062: Validate arguments of public methods", Justification = "Checked internally.")]
        [return: NotNull]
        public static (byte[] privateKeyBlob, byte[] publicKeyBlob) GenerateECDHKeyPair()
        {
            // The pair comes back as opaque blobs whose layout is defined by the native library.
            OktaAuthenticator.Logger.WriteInfoEx("Generating ECDH key pair.");

            // Checked() turns a failed native result into an exception, so a null or partial tuple
            // is never returned.
            return CryptoLibrary.GenerateECDHKeyPair().Checked();
        }
        
        /// <summary>
        /// Generates an ECDH shared secret from the private key and other public key.
        /// </summary>
        /// <param name="privateKey">The private key blob.</param>
        /// <param name="otherPublicKey">The public key from the other party.</param>
        /// <returns>The shared secret blob.</returns>
        [SuppressMessage("Design", "CA1062: Validate arguments of public methods", Justification = "Checked internally.")]
        [return: NotNull]
        public static byte[] GenerateECDHSharedSecret(byte[] privateKey, byte[] otherPublicKey)
        {
            OktaAuthenticator.Logger.WriteInfoEx("Generating ECDH shared secret.");

            // Both blobs are passed to native code unchanged; null or mismatched keys surface as a
            // failure through Checked() rather than a null secret.
            return CryptoLibrary.GenerateECDHSharedSecret(privateKey, otherPublicKey).Checked();
        }
    }
}
