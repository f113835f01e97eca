using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Windows.Native.Interop;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Provides functionality for encrypting and decrypting data using a symmetric encryption algorithm.
    /// </summary>
    public class SymmetricEncryptionManager : IEncryptionManager
    {
        private byte[] secret;

        /// <summary>
        /// This is set only after an encryption. Before the first EncryptData call it stays 0.
        /// </summary>
        private int ivLength;

        /// <summary>
        /// Creates a manager that encrypts with the given secret.
        /// </summary>
        /// <param name="secret">Secret of at least 32 bytes.</param>
        public SymmetricEncryptionManager(byte[] secret)
        {
            Extensions.ValidationExtensions.EnsureNotNull(secret, nameof(secret));

            // Secrets shorter than 32 bytes are rejected up front. Longer ones are accepted and
            // passed to the native call unchanged.
            if (secret.Length < 32)
            {
                OktaAuthenticator.Logger.WriteErrorEx("Need secret of at least 32 bytes to encrypt data.");
                throw new System.ArgumentException("Need secret of at least 32 bytes to encrypt data.");
            }

            // Only the reference is kept, so any later change to the caller's array changes the
            // key that is used.
            this.secret = secret;
        }

        /// <summary>
        /// Encrypts the input data in CBC mode.
        /// </summary>
        /// <param name="data">The input to encrypt</param>
        /// <returns>A tuple of the encrypted output data and the initialization vector (IV) used during encryption</returns>
        public (byte[] EncryptedData, byte[] IV) EncryptData(byte[] data)
        {
            // The IV is generated per call and returned with the ciphertext, so callers must store
            // it to decrypt. Checked throws on a native failure.
            var (encryptedData, iv) = CryptoLibrary.EncryptData(data, secret, 0, ChainingMode.CBC).Checked();

            ivLength = iv.Length;
            return (encryptedData, iv);
        }

        /// <summary>
        /// Decrypts the encrypted input data in CBC mode.
        /// </summary>
        /// <param name="encryptedData">The input to decrypt</param>
        /// <param name="iv">The initialization vector (IV) used during decryption</param>
        /// <returns>The decrypted data</returns>
        public byte[] DecryptData(byte[] encryptedData, byte[] iv)
        {
            // Decryption needs the same secret and the IV from the matching EncryptData call. A
            // failure throws through Checked.
            return CryptoLibrary.DecryptData(encryptedData, secret, iv, 0, ChainingMode.CBC).Checked();
        }
    }
}
