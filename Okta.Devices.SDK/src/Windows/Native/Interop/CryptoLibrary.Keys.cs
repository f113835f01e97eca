using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using static Okta.Devices.SDK.Windows.Native.Interop.CryptoLibraryMethods;
using static Okta.Devices.SDK.Windows.Native.Interop.NCryptLibraryMethods;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// The key store half of the crypto library: creating, opening and deleting persisted keys in
    /// the CNG key storage providers, exporting and using them.
    /// </summary>
    internal static partial class CryptoLibrary
    {
        private const uint NCRYPT_UI_POLICY_VERSION = 1;
        private const int NTE_BAD_TYPE = unchecked((int)0x8009000A);

        public static NativeOperationResult<byte[]> ExportRsaPublicKeyBlob(SafeNCryptHandle hKey, uint magic, string blobType)
        {
            var blob = ExportKeyBlob(hKey, blobType);

            // A blob of another key type must not be read with the RSA layout.
            if (blob.IsSuccess && (blob.Value.Length < sizeof(uint) || BitConverter.ToUInt32(blob.Value, 0) != magic))
            {
                return new NativeOperationResult<byte[]>(NTE_BAD_TYPE, "ExportRsaPublicKeyBlob", null, "The key is not an RSA key.");
            }

            return blob;
        }

        public static NativeOperationResult<byte[]> ExportKeyBlob(SafeNCryptHandle hKey, string blobType)
        {
            return NativeMethods.SafeUse((ref uint size) =>
            {
                size = 0; // must initialize size here
                NCryptExportKey(hKey, IntPtr.Zero, blobType, IntPtr.Zero, IntPtr.Zero, 0, out size, 0);
                var output = new SafeProcessHeapByteArrayHandle((int)size);
                return NCryptExportKey(hKey, IntPtr.Zero, blobType, IntPtr.Zero, output.DangerousGetHandle(), size, out size, 0);
            }, "ExportKeyBlob");
        }

        /// <summary>
        /// Returns the status of opening the provider: zero when it is there.
        /// </summary>
        public static int CheckIsKeyProviderSupported(string providerName)
        {
            return NativeMethods.SafeUse(() =>
            {
                using (OpenProvider(providerName))
                {
                    return true;
                }
            }, "CheckIsKeyProviderSupported").Code;
        }

        /// <summary>
        /// Reads the provider's NCRYPT_IMPL_TYPE_PROPERTY. The implementation type belongs to the
        /// provider, so it is the same for its machine and its user keys.
        /// </summary>
        public static NativeOperationResult<KeyProviderImplementationTypes> GetKeyProviderImplementationType(string providerName, bool isMachineKey)
        {
            return NativeMethods.SafeUse(() =>
            {
                using (var provider = OpenProvider(providerName))
                {
                    ThrowIfFailed(NCryptGetProperty(provider, NCRYPT_IMPL_TYPE_PROPERTY, out uint implementationType, sizeof(uint), out _, 0), "NCryptGetProperty");
                    return (KeyProviderImplementationTypes)implementationType;
                }
            }, "GetKeyProviderImplementationType");
        }

        public static NativeOperationResult<SafeNCryptHandle> CreateSilentKeyPair(string providerName, string keyName, string algorithm, int keySize, int flags, int legacyKeySpec)
        {
            return NativeMethods.SafeUse(
                () => CreateKey(providerName, keyName, algorithm, keySize, flags, legacyKeySpec, NCRYPT_SILENT_FLAG, null),
                "CreateSilentKeyPair");
        }

        /// <summary>
        /// Creates a Windows Hello key; finalizing it shows the Windows Hello prompt over the window.
        /// </summary>
        public static NativeOperationResult<SafeNCryptHandle> CreateBiometricKeyPair(string keyName, string algorithm, int keySize, int flags, int legacyKeySpec, IntPtr windowHandle, string usageContext)
        {
            return NativeMethods.SafeUse(
                () => CreateKey(MS_NGC_KEY_STORAGE_PROVIDER, keyName, algorithm, keySize, flags, legacyKeySpec, 0, key => SetPromptProperties(key, windowHandle, usageContext, null)),
                "CreateBiometricKeyPair");
        }

        /// <summary>
        /// Creates a software key under strong protection: a password the user sets in the system
        /// prompt over the window, or the preset passcode.
        /// </summary>
        public static NativeOperationResult<SafeNCryptHandle> CreatePinProtectedKeyPair(string keyName, string algorithm, int keySize, int flags, int legacyKeySpec, IntPtr windowHandle, string keyDescription, SecureString keyPin)
        {
            return NativeMethods.SafeUse(
                () => CreateKey(MS_KEY_STORAGE_PROVIDER, keyName, algorithm, keySize, flags, legacyKeySpec, 0, key =>
                {
                    var policy = new CryptoLibraryStructs.NCRYPT_UI_POLICY
                    {
                        dwVersion = NCRYPT_UI_POLICY_VERSION,
                        dwFlags = NCRYPT_UI_FORCE_HIGH_PROTECTION_FLAG,
                        pszDescription = keyDescription,
                    };
                    ThrowIfFailed(NCryptSetProperty(key, NCRYPT_UI_POLICY_PROPERTY, ref policy, (uint)Marshal.SizeOf<CryptoLibraryStructs.NCRYPT_UI_POLICY>(), 0), "NCryptSetProperty");
                    SetPromptProperties(key, windowHandle, null, keyPin);
                }),
                "CreatePinProtectedKeyPair");
        }

        public static SafeNativeOperationResult<SafeNCryptHandle> OpenSilentKey(string providerName, string keyName, int flags)
        {
            return new SafeNativeOperationResult<SafeNCryptHandle>(NativeMethods.SafeUse(
                () => OpenKey(providerName, keyName, (uint)flags | NCRYPT_SILENT_FLAG, null),
                "OpenSilentKey"));
        }

        /// <summary>
        /// Opens a Windows Hello key; using it shows the prompt, with the usage context, over the
        /// window.
        /// </summary>
        public static NativeOperationResult<SafeNCryptHandle> OpenUserVerificationKey(string providerName, string keyName, int flags, IntPtr windowHandle, string usageContext)
        {
            return NativeMethods.SafeUse(
                () => OpenKey(providerName, keyName, (uint)flags, key => SetPromptProperties(key, windowHandle, usageContext, null)),
                "OpenUserVerificationKey");
        }

        /// <summary>
        /// Opens a key protected by a password: the preset passcode is handed to the key, otherwise
        /// using it prompts over the window.
        /// </summary>
        public static NativeOperationResult<SafeNCryptHandle> OpenPinProtectedKey(string providerName, string keyName, int flags, IntPtr windowHandle, string usageContext, SecureString keyPin)
        {
            return NativeMethods.SafeUse(
                () => OpenKey(providerName, keyName, (uint)flags, key => SetPromptProperties(key, windowHandle, usageContext, keyPin)),
                "OpenPinProtectedKey");
        }

        public static NativeOperationResult<bool> DeletePrivateKey(string providerName, string keyName, int flags)
        {
            return NativeMethods.SafeUse(() =>
            {
                using (var key = OpenKey(providerName, keyName, NCRYPT_SILENT_FLAG, null))
                {
                    ThrowIfFailed(NCryptDeleteKey(key, (uint)flags), "NCryptDeleteKey");

                    // A successful NCryptDeleteKey has freed the handle.
                    key.SetHandleAsInvalid();
                    return true;
                }
            }, "DeletePrivateKey");
        }

        /// <summary>
        /// Checks a PKCS #1 signature over the hash of the data.
        /// </summary>
        public static NativeOperationResult<bool> VerifySignature(SafeNCryptHandle hKey, byte[] signature, byte[] data, string hashAlgorithm)
        {
            return NativeMethods.SafeUse(() =>
            {
                var hash = CryptoLibraryMethods.HashData(data, (uint)data.Length, hashAlgorithm);
                ThrowIfFailed(NCryptVerifySignature(hKey, PadPkcs1(hashAlgorithm), hash, (uint)hash.Length, signature, (uint)signature.Length, (uint)BCRYPT_PAD_FLAGS.PKCS1), "NCryptVerifySignature");
                return true;
            }, "VerifySignature");
        }

        /// <summary>
        /// Acquires the certificate's private key, silently when asked. The value is the status
        /// of the acquisition: zero when the key is accessible.
        /// </summary>
        public static NativeOperationResult<int> CheckIsPrivateKeyAccessible(X509Certificate certificate, bool requireSilent, string identifier)
        {
            return NativeMethods.SafeUse(() =>
            {
                var flags = CRYPT_ACQUIRE_PREFER_NCRYPT_KEY_FLAG | (requireSilent ? CRYPT_ACQUIRE_SILENT_FLAG : 0);
                var acquired = CryptAcquireCertificatePrivateKey(certificate.Handle, flags, IntPtr.Zero, out IntPtr key, out uint keySpec, out bool callerFree);
                var status = acquired ? ErrorCode.SUCCESS : Marshal.GetHRForLastWin32Error();
                GC.KeepAlive(certificate);
                if (acquired && callerFree)
                {
                    if (keySpec == CERT_NCRYPT_KEY_SPEC)
                    {
                        NativeMethods.NCryptFreeObject(key);
                    }
                    else
                    {
                        CryptReleaseContext(key, 0);
                    }
                }

                return status;
            }, "CheckIsPrivateKeyAccessible " + identifier);
        }

        /// <summary>
        /// Encrypts with the RSA key, PKCS #1 padded.
        /// </summary>
        public static NativeOperationResult<byte[]> EncryptData(SafeNCryptHandle hKey, byte[] data)
        {
            return NativeMethods.SafeUse((ref uint size) =>
            {
                size = 0; // must initialize size here
                NCryptEncrypt(hKey, data, (uint)data.Length, IntPtr.Zero, IntPtr.Zero, 0, out size, (uint)BCRYPT_PAD_FLAGS.PKCS1);
                var output = new SafeProcessHeapByteArrayHandle((int)size);
                return NCryptEncrypt(hKey, data, (uint)data.Length, IntPtr.Zero, output.DangerousGetHandle(), size, out size, (uint)BCRYPT_PAD_FLAGS.PKCS1);
            }, "EncryptData");
        }

        /// <summary>
        /// Decrypts with the RSA key what <see cref="EncryptData(SafeNCryptHandle, byte[])"/> made.
        /// </summary>
        public static NativeOperationResult<byte[]> DecryptData(SafeNCryptHandle hKey, byte[] encryptedData)
        {
            return NativeMethods.SafeUse((ref uint size) =>
            {
                size = 0; // must initialize size here
                NCryptDecrypt(hKey, encryptedData, (uint)encryptedData.Length, IntPtr.Zero, IntPtr.Zero, 0, out size, (uint)BCRYPT_PAD_FLAGS.PKCS1);
                var output = new SafeProcessHeapByteArrayHandle((int)size);
                return NCryptDecrypt(hKey, encryptedData, (uint)encryptedData.Length, IntPtr.Zero, output.DangerousGetHandle(), size, out size, (uint)BCRYPT_PAD_FLAGS.PKCS1);
            }, "DecryptData");
        }

        /// <summary>
        /// Makes an unnamed, exportable key of the algorithm in the software key storage provider.
        /// </summary>
        private static SafeNCryptHandle CreateEphemeralKey(string algorithm)
        {
            return CreateKey(MS_KEY_STORAGE_PROVIDER, null, algorithm, 0, 0, 0, 0, key =>
                ThrowIfFailed(NCryptSetProperty(key, NCRYPT_EXPORT_POLICY_PROPERTY, BitConverter.GetBytes(NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG), sizeof(uint), 0), "NCryptSetProperty"));
        }

        private static SafeNCryptHandle OpenProvider(string providerName)
        {
            ThrowIfFailed(NCryptOpenStorageProvider(out SafeNCryptHandle provider, providerName, 0), "NCryptOpenStorageProvider");
            return provider;
        }

        private static SafeNCryptHandle CreateKey(string providerName, string keyName, string algorithm, int keySize, int flags, int legacyKeySpec, uint finalizeFlags, Action<SafeNCryptHandle> configure)
        {
            using (var provider = OpenProvider(providerName))
            {
                ThrowIfFailed(NCryptCreatePersistedKey(provider, out SafeNCryptHandle key, algorithm, keyName, (uint)legacyKeySpec, (uint)flags), "NCryptCreatePersistedKey");
                try
                {
                    if (keySize > 0)
                    {
                        ThrowIfFailed(NCryptSetProperty(key, NCRYPT_LENGTH_PROPERTY, BitConverter.GetBytes((uint)keySize), sizeof(uint), 0), "NCryptSetProperty");
                    }

                    configure?.Invoke(key);
                    ThrowIfFailed(NCryptFinalizeKey(key, finalizeFlags), "NCryptFinalizeKey");
                    return key;
                }
                catch
                {
                    key.Dispose();
                    throw;
                }
            }
        }

        private static SafeNCryptHandle OpenKey(string providerName, string keyName, uint flags, Action<SafeNCryptHandle> configure)
        {
            using (var provider = OpenProvider(providerName))
            {
                ThrowIfFailed(NCryptOpenKey(provider, out SafeNCryptHandle key, keyName, 0, flags), "NCryptOpenKey");
                try
                {
                    configure?.Invoke(key);
                    return key;
                }
                catch
                {
                    key.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Sets what a prompt for the key needs: the owner window, the message, and a preset
        /// passcode; what is not given is left unset.
        /// </summary>
        private static void SetPromptProperties(SafeNCryptHandle key, IntPtr windowHandle, string usageContext, SecureString keyPin)
        {
            if (windowHandle != IntPtr.Zero)
            {
                var handleBytes = IntPtr.Size == 8 ? BitConverter.GetBytes(windowHandle.ToInt64()) : BitConverter.GetBytes(windowHandle.ToInt32());
                ThrowIfFailed(NCryptSetProperty(key, NCRYPT_WINDOW_HANDLE_PROPERTY, handleBytes, (uint)handleBytes.Length, 0), "NCryptSetProperty");
            }

            if (!string.IsNullOrEmpty(usageContext))
            {
                var contextBytes = Encoding.Unicode.GetBytes(usageContext + "\0");
                ThrowIfFailed(NCryptSetProperty(key, NCRYPT_USE_CONTEXT_PROPERTY, contextBytes, (uint)contextBytes.Length, 0), "NCryptSetProperty");
            }

            if (keyPin != null)
            {
                var pin = Marshal.SecureStringToGlobalAllocUnicode(keyPin);
                try
                {
                    ThrowIfFailed(NCryptSetProperty(key, NCRYPT_PIN_PROPERTY, pin, (uint)((keyPin.Length + 1) * sizeof(char)), 0), "NCryptSetProperty");
                }
                finally
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(pin);
                }
            }
        }

        /// <summary>
        /// The dwFlags of CryptBinaryToString.
        /// </summary>
        internal static class CRYPT_STRING
        {
            /// <summary>
            /// CRYPT_STRING_BASE64 with CRYPT_STRING_NOCRLF: Base64 on one line, as JSON Web Keys
            /// carry it.
            /// </summary>
            public const int BASE64 = 0x00000001 | 0x40000000;
        }
    }
}
