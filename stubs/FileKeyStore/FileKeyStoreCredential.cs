// Stands in for the OS key store (CNG, the TPM and Windows Hello), which is absent here: one RSA
// key of the file key store.
using System;
using System.Security.Cryptography;
using Okta.Devices.SDK;
using Okta.Devices.SDK.Credentials;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Serialization;

namespace FileKeyStore
{
    /// <summary>
    /// A loaded RSA key: signs with PKCS#1 v1.5 and exports its public half as the SDK's RsaKey.
    /// </summary>
    public class FileKeyStoreCredential : KeyStoreCredentialIdentifier, IRsaDeviceCredential
    {
        private readonly RSACryptoServiceProvider rsa;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileKeyStoreCredential"/> class.
        /// </summary>
        /// <param name="id">The key's id, which names its file.</param>
        /// <param name="rsa">The key.</param>
        public FileKeyStoreCredential(string id, RSACryptoServiceProvider rsa)
            : base(id, FileKeyStoreCredentialManager.ProviderName, false, "RSA")
        {
            this.rsa = rsa;
        }

        /// <inheritdoc />
        public bool IsHardwareKey => false;

        /// <inheritdoc />
        public string GetExponent()
        {
            return Convert.ToBase64String(this.rsa.ExportParameters(false).Exponent);
        }

        /// <inheritdoc />
        public string GetModulus()
        {
            return Convert.ToBase64String(this.rsa.ExportParameters(false).Modulus);
        }

        /// <inheritdoc />
        public byte[] HashData(byte[] data, string hashAlgorithm)
        {
            using (var hash = HashAlgorithm.Create(hashAlgorithm))
            {
                return hash.ComputeHash(data);
            }
        }

        /// <inheritdoc />
        public byte[] SignHash(byte[] hash, string hashAlgorithm)
        {
            return this.rsa.SignHash(hash, new HashAlgorithmName(hashAlgorithm), RSASignaturePadding.Pkcs1);
        }

        /// <inheritdoc />
        public byte[] HashAndSignData(byte[] data, string hashAlgorithm)
        {
            return this.rsa.SignData(data, new HashAlgorithmName(hashAlgorithm), RSASignaturePadding.Pkcs1);
        }

        /// <inheritdoc />
        public byte[] EncryptData(byte[] data)
        {
            return this.rsa.Encrypt(data, RSAEncryptionPadding.Pkcs1);
        }

        /// <inheritdoc />
        public byte[] DecryptData(byte[] encryptedData)
        {
            return this.rsa.Decrypt(encryptedData, RSAEncryptionPadding.Pkcs1);
        }

        /// <inheritdoc />
        public void VerifySignature(byte[] data, byte[] signature, string algorithm)
        {
            if (!this.rsa.VerifyData(data, signature, new HashAlgorithmName(algorithm), RSASignaturePadding.Pkcs1))
            {
                throw new CryptographicException($"Signature does not match key {this.Id}.");
            }
        }

        /// <inheritdoc />
        public JSonWebKey ToJsonWebKey()
        {
            return new RsaKey
            {
                Algorithm = "RS256",
                KeyId = this.Id,
                KeyUsage = "sig",
                Exponent = this.GetExponent().ToUrlSafeNoPadding(),
                Modulus = this.GetModulus().ToUrlSafeNoPadding(),
                OktaKeyProtection = this.GetKeyProtectionType(),
            };
        }

        /// <inheritdoc />
        public void Dispose()
        {
            this.rsa.Dispose();
        }
    }
}
