/*
 * Wraps an NCrypt key handle for an RSA key pair and routes each key operation through
 * CryptoLibrary, passing every result through Checked(). Every operation except HashData first
 * requires a valid handle and throws InvalidOperationException otherwise. The public exponent and
 * modulus are fetched once and then cached as strings. Dispose and the finalizer share one guarded
 * path that releases the handle at most once per instance.
 */
namespace Okta.Devices.SDK.Windows.Native
{
    using System;
    using System.Security.Permissions;
    using Okta.Devices.SDK.Extensions;
    using Okta.Devices.SDK.Windows.Native.Interop;

    internal class RsaKeyPair : IDisposable
    {
        /// <summary>
        /// Handed over at construction and released by Dispose(bool), so this instance owns it from
        /// then on.
        /// </summary>
        private readonly SafeNCryptHandle keyHandle;
        private bool disposed;
        /// <summary>
        /// Filled on the first GetExponent call and returned from then on without calling into the
        /// key again.
        /// </summary>
        private string exponent;
        private string modulus;

        internal RsaKeyPair(KeyProviderType type, string keyName, SafeNCryptHandle keyHandle)
        {
            Type = type;
            KeyName = keyName;
            this.keyHandle = keyHandle;
        }

        ~RsaKeyPair()
        {
            // Passing false still runs the same release path, so a handle that was never disposed
            // explicitly is freed when the object is finalized.
            Dispose(false);
        }

        internal KeyProviderType Type { get; private set; }

        internal string KeyName { get; private set; }

        internal bool IsKeyInitialized => !keyHandle.IsInvalid;

        public void Dispose()
        {
            Dispose(true);
            // The handle has already been released, so the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        internal string GetExponent()
        {
            if (!IsKeyInitialized)
            {
                throw new InvalidOperationException("No key loaded.");
            }

            // IsNullOrEmpty treats a value that was never fetched and an empty result alike, so an
            // empty value is read from the key again on every call.
            if (string.IsNullOrEmpty(exponent))
            {
                exponent = CryptoLibrary.GetRsaPublicKeyExponent(keyHandle).Checked();
            }

            return exponent;
        }

        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        internal string GetModulus()
        {
            if (!IsKeyInitialized)
            {
                throw new InvalidOperationException("No key loaded.");
            }

            if (string.IsNullOrEmpty(modulus))
            {
                // Cached the same way as the exponent, including a new read whenever the cached
                // value is empty.
                modulus = CryptoLibrary.GetRsaPublicKeyModulus(keyHandle).Checked();
            }

            return modulus;
        }

        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        internal byte[] HashData(byte[] data, string hashAlgorithm)
        {
            // The input is only hashed with the named algorithm and the key handle is not used, so
            // this works even when no key is loaded.
            return CryptoLibrary.HashData(data, hashAlgorithm).Checked();
        }

        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        internal byte[] SignHash(byte[] hash, string hashAlgorithm)
        {
            if (!IsKeyInitialized)
            {
                throw new InvalidOperationException("No key loaded.");
            }

            // The hash must already have been computed with hashAlgorithm; SignAndHashData does
            // both steps in one call.
            return CryptoLibrary.SignHash(keyHandle, hash, hashAlgorithm).Checked();
        }

        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        internal byte[] SignAndHashData(byte[] data, string hashAlgorithm)
        {
            if (!IsKeyInitialized)
            {
                throw new InvalidOperationException("No key loaded.");
            }

            return CryptoLibrary.HashAndSignData(keyHandle, data, hashAlgorithm).Checked();
        }

        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        internal byte[] EncryptData(byte[] data)
        {
            if (!IsKeyInitialized)
            {
                throw new InvalidOperationException("No key loaded.");
            }

            return CryptoLibrary.EncryptData(keyHandle, data).Checked();
        }

        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        internal byte[] DecryptData(byte[] encryptedData)
        {
            if (!IsKeyInitialized)
            {
                throw new InvalidOperationException("No key loaded.");
            }

            return CryptoLibrary.DecryptData(keyHandle, encryptedData).Checked();
        }

        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        internal void VerifySignature(byte[] data, byte[] signature, string algorithm)
        {
            if (!IsKeyInitialized)
            {
                throw new InvalidOperationException("No key loaded.");
            }

            // The return value is discarded, so the outcome of verification is reported only
            // through what Checked() does with the result.
            CryptoLibrary.VerifySignature(keyHandle, signature, data, algorithm).Checked();
        }

        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            // An invalid handle is skipped, so a key pair built without a loaded key disposes
            // without touching it; disposed is set either way, and repeat calls return early.
            if (keyHandle != null && IsKeyInitialized)
            {
                keyHandle.Dispose();
            }

            disposed = true;
        }
    }
}
