/*
 * Wraps an RSA key pair as a device credential that can sign, encrypt, decrypt and verify. Every
 * cryptographic call is forwarded unchanged to the wrapped key pair. Whether the key is
 * hardware-backed is asked of WindowsCngCredentialManager on first use and then cached.
 * ToJsonWebKey publishes the public half as an RS256 signing key. The credential owns the key pair
 * and disposes it. Instances come only from FromRsaKey, since the constructor is private.
 */
using System;
using System.Security;
using Okta.Devices.SDK.Credentials;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Serialization;
using Okta.Devices.SDK.Windows.Native;

#pragma warning disable CA1416
#pragma warning disable IDE0060
namespace Okta.Devices.SDK.Windows
{
    /// <summary>
    /// A credential based on CNG.
    /// </summary>
    internal class WindowsCngCredential : KeyStoreCredentialIdentifier, IRsaDeviceCredential
    {
        #region Private Members
        private readonly RsaKeyPair keyPair;
        private bool? isHardwareKey;
        private bool disposed = false;
        #endregion

        #region Constructors
        /// <summary>
        /// The base identity is built from the key pair's name and type, so a null keyPair fails
        /// here before the field is ever assigned.
        /// </summary>
        private WindowsCngCredential(RsaKeyPair keyPair, bool isSandboxed)
            : base(keyPair.KeyName,
                   keyPair.Type.ToString(),
                   isSandboxed,
                   "RSA")
        {
            this.keyPair = keyPair;
        }
        #endregion

        #region Properties
        public bool IsHardwareKey
        {
            get
            {
                // The null state of the nullable field means "not yet checked". The first read
                // asks the manager, and every later read returns the cached answer without another
                // native query.
                if (!isHardwareKey.HasValue)
                {
                    isHardwareKey = WindowsCngCredentialManager.CheckIsHardwareKey(this);
                }

                return isHardwareKey.Value;
            }
        }
        #endregion

        #region IRsaDeviceCredential Members
        public string GetExponent()
        {
            return keyPair.GetExponent();
        }

        public string GetModulus()
        {
            return keyPair.GetModulus();
        }
        #endregion

        #region ISigningCredential Members
        public byte[] HashData(byte[] data, string hashAlgorithm)
        {
            return keyPair.HashData(data, hashAlgorithm);
        }

        public byte[] SignHash(byte[] hash, string hashAlgorithm)
        {
            return keyPair.SignHash(hash, hashAlgorithm);
        }

        public byte[] HashAndSignData(byte[] data, string hashAlgorithm)
        {
            return keyPair.SignAndHashData(data, hashAlgorithm);
        }
        #endregion

        #region IEncryptionCredential Members
        public byte[] EncryptData(byte[] data)
        {
            return keyPair.EncryptData(data);
        }

        public byte[] DecryptData(byte[] encryptedData)
        {
            return keyPair.DecryptData(encryptedData);
        }
        #endregion

        #region Verification
        public void VerifySignature(byte[] data, byte[] signature, string algorithm)
        {
            keyPair.VerifySignature(data, signature, algorithm);
        }
        #endregion

        #region JSON Serialization
        public JSonWebKey ToJsonWebKey()
        {
            // Exponent and modulus are re-encoded as base64url without padding, the form JSON Web
            // Keys use. The algorithm and usage are fixed to RS256 and "sig" whatever the key's
            // actual type.
            var result = new RsaKey
            {
                Algorithm = "RS256",
                KeyId = Id,
                KeyUsage = "sig",
                Exponent = GetExponent().ToUrlSafeNoPadding(),
                Modulus = GetModulus().ToUrlSafeNoPadding(),
                OktaKeyProtection = this.GetKeyProtectionType(),
            };

            return result;
        }
        #endregion

        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Static Methods
        /// <summary>
        /// Factory used instead of the private constructor; the new credential takes ownership of
        /// rsaKeyPair and disposes it later.
        /// </summary>
        internal static WindowsCngCredential FromRsaKey(RsaKeyPair rsaKeyPair, bool isSandboxed)
        {
            return new WindowsCngCredential(rsaKeyPair, isSandboxed);
        }
        #endregion

        #region IDisposable Implementation
        /// <summary>
        ///     Disposes this instance.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Guard makes repeated Dispose calls harmless, so the key pair is disposed at most
            // once.
            if (disposed)
            {
                return;
            }

            // With disposing false, only the flag is set and the key pair is left alone.
            if (disposing)
            {
                // Free managed objects here.
                keyPair?.Dispose();
            }

            disposed = true;
        }
        #endregion
    }
}
#pragma warning restore CA1416
#pragma warning restore IDE0060
