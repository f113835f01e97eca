namespace Okta.Devices.SDK
{
    /// <summary>
    /// Authenticator encryption manager interface.
    /// </summary>
    public interface IEncryptionManager
    {
        /// <summary>
        /// Encrypt the given data.
        /// </summary>
        /// <param name="data">The data to encrypt.</param>
        /// <returns>Tuple of encrypted data and IV.</returns>
        (byte[] EncryptedData, byte[] IV) EncryptData(byte[] data);

        /// <summary>
        /// Decrypt the given data.
        /// </summary>
        /// <param name="encryptedData">The encrypted data.</param>
        /// <param name="iv">The IV.</param>
        /// <returns>A byte array of decrypted data.</returns>
        byte[] DecryptData(byte[] encryptedData, byte[] iv);
    }
}
