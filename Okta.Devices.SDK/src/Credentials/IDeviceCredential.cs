using System;
using Okta.Devices.SDK.Serialization;

namespace Okta.Devices.SDK.Credentials
{
    /// <summary>
    /// Interface to represent any device credentials. i.e. RSA or ECC-P 256 signing and encryption credentials.
    /// </summary>
    public interface IDeviceCredential : ISigningCredential, IDeviceCredentialIdentifier, IDisposable
    {
        /// <summary>
        /// Gets a value indicating whether this is a hardware key.
        /// </summary>
        bool IsHardwareKey { get; }

        /// <summary>
        /// Hash the supplied data with the specific hashing algorithm.
        /// </summary>
        /// <param name="data">Input data</param>
        /// <param name="hashAlgorithm">Hashing algorithm</param>
        /// <returns>Hashed data</returns>
        byte[] HashData(byte[] data, string hashAlgorithm);

        /// <summary>
        /// Encrypt the supplied data with this key.
        /// </summary>
        /// <param name="data">Input data</param>
        /// <returns>Encrypted data</returns>
        byte[] EncryptData(byte[] data);

        /// <summary>
        /// Decrypt the supplied data with this key.
        /// </summary>
        /// <param name="encryptedData">Data to be decrypted</param>
        /// <returns>Decrypted data</returns>
        byte[] DecryptData(byte[] encryptedData);

        /// <summary>
        /// Verify the signature for the supplied data.
        /// </summary>
        /// <param name="data">Input data</param>
        /// <param name="signature">Input signature</param>
        /// <param name="algorithm">Signature algorithm</param>
        void VerifySignature(byte[] data, byte[] signature, string algorithm);

        /// <summary>
        /// Serialize this instance to Json Web Key.
        /// </summary>
        /// <returns>Serialized Json Web Key instance</returns>
        JSonWebKey ToJsonWebKey();
    }
}
