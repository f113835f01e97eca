/*
 * Wraps CNG (ncrypt.dll and bcrypt.dll) and crypt32 for RSA public key export, hashing, PKCS#1
 * signing, CBC or GCM encryption, and ECDH key agreement. Most methods check their arguments
 * first, then run inside NativeMethods.SafeUse. Those that produce bytes share one pattern: a
 * first native call with a null output only reports the needed size, a
 * SafeProcessHeapByteArrayHandle of that size is allocated, and a second identical call fills it
 * and supplies the returned status. EncryptData and DecryptData also set the per-thread
 * BCryptAlgorithm.Chaining and Flags before their calls, so each call's chosen mode governs the
 * native calls that follow on that thread.
 */
using System;
using System.Runtime.InteropServices;

using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <remarks>
    /// ncrypt.dll Library Reference: 
    /// https://docs.microsoft.com/en-us/windows/desktop/seccng/ncrypt-functions
    /// bcrypt.dll Library Reference:
    /// https://docs.microsoft.com/en-us/windows/desktop/seccng/bcrypt-functions
    /// crypt32.dll Library Reference:
    /// https://docs.microsoft.com/en-us/windows/win32/seccrypto/crypt32-functions-listed-by-category
    /// </remarks>
    internal static partial class CryptoLibrary
    {
        /// <summary>
        /// The length comes from the array itself, so the whole array is encoded. encodingFlags
        /// picks the output form, for example CRYPT_STRING.BASE64 as the key exports below use.
        /// </summary>
        public static NativeOperationResult<string> BinaryToString(byte[] pbBinary, int encodingFlags)
        {
            pbBinary.EnsureNotNull(nameof(pbBinary));

            return NativeMethods.SafeUse(() => 
            {
                return CryptoLibraryMethods.BinaryToString(pbBinary, pbBinary.Length, encodingFlags);
            }, "BinaryToString");
        }

        /// <summary>
        /// Exports the key's public blob and returns only its public exponent as Base64. For the
        /// usual exponent 65537, the bytes 01 00 01 become AQAB.
        /// </summary>
        public static NativeOperationResult<string> GetRsaPublicKeyExponent(SafeNCryptHandle hKey)
        {
            hKey.EnsureNotNull(nameof(hKey));

            return NativeMethods.SafeUse(() =>
            {
                // Both the RSA public key magic and the public blob type are passed to the export;
                // the result is read as a BCRYPT_RSAPUBLIC_BLOB layout.
                var keyParamBlob = ExportRsaPublicKeyBlob(hKey, CryptoLibraryMethods.BCRYPT_RSAPUBLIC_MAGIC, CryptoLibraryMethods.BCRYPT_RSAPUBLIC_BLOB);

                // A failed export throws here, before the blob is parsed as a structure.
                keyParamBlob.Throw();

                var exp = keyParamBlob.Value.From<CryptoLibraryStructs.BCRYPT_RSAPUBLIC_BLOB>().PublicExponent;

                return CryptoLibraryMethods.BinaryToString(exp, exp.Length, CryptoLibrary.CRYPT_STRING.BASE64);

            }, "GetRsaPublicKeyExponent");
        }

        /// <summary>
        /// Same export as the exponent, but the modulus is taken instead; for a 2048-bit key that
        /// is 256 bytes before encoding.
        /// </summary>
        public static NativeOperationResult<string> GetRsaPublicKeyModulus(SafeNCryptHandle hKey)
        {
            hKey.EnsureNotNull(nameof(hKey));

            return NativeMethods.SafeUse(() =>
            {
                var keyParamBlob = ExportRsaPublicKeyBlob(hKey, CryptoLibraryMethods.BCRYPT_RSAPUBLIC_MAGIC, CryptoLibraryMethods.BCRYPT_RSAPUBLIC_BLOB);

                keyParamBlob.Throw();

                var mod = keyParamBlob.Value.From<CryptoLibraryStructs.BCRYPT_RSAPUBLIC_BLOB>().Modulus;

                return CryptoLibraryMethods.BinaryToString(mod, mod.Length, CryptoLibrary.CRYPT_STRING.BASE64);

            }, "GetRsaPublicKeyModulus");
        }

        /// <summary>
        /// A zero handle returns false without any native call; otherwise the result is true only
        /// when NCryptFreeObject reports success.
        /// </summary>
        public static bool FreeNCryptObject(IntPtr handle)
        {
            return handle != IntPtr.Zero && NativeOperationResult.IsSuccessStatus(NativeMethods.NCryptFreeObject(handle));
        }

        /// <remarks>
        /// Documentation for CryptoAPI Next Generation:
        /// https://docs.microsoft.com/en-us/windows/win32/seccng/cng-portal
        /// </remarks>
        public static NativeOperationResult<byte[]> HashData(byte[] data, string pswAlgorithm)
        {
            data.EnsureNotNull(nameof(data));
            pswAlgorithm.EnsureNotNullOrBlank(nameof(pswAlgorithm));

            // Two-pass sizing: the first BCryptHash call, with a null output, writes the digest
            // length into size, for example 32 for SHA256. The buffer is sized from it, and the
            // second call fills it. pswAlgorithm names the algorithm for both calls.
            return NativeMethods.SafeUse((ref uint size) =>
            {
                size = 0; // must initialize size here
                CryptoLibraryMethods.BCryptHash(
                        IntPtr.Zero,
                        IntPtr.Zero,
                        0x0,
                        data,
                        (uint)data.Length,
                        null,
                        size,
                        out size,
                        CryptoLibraryMethods.BCRYPT_HASH_FLAGS.None,
                        pswAlgorithm);
                var output = new SafeProcessHeapByteArrayHandle((int)size);
                var status = CryptoLibraryMethods.BCryptHash(
                        IntPtr.Zero,
                        IntPtr.Zero,
                        0x0,
                        data,
                        (uint)data.Length,
                        output,
                        size,
                        out size,
                        CryptoLibraryMethods.BCRYPT_HASH_FLAGS.None,
                        pswAlgorithm);

                return status;
            }, "HashData");
        }

        /// <remarks>
        /// Padding Mode Reference:
        /// https://docs.microsoft.com/en-us/windows/win32/api/winternl/ne-winternl-bcrypt_key_blob#members
        /// https://tools.ietf.org/html/rfc3447#page-26
        /// Hash Algorithm Reference:
        /// https://docs.microsoft.com/en-us/windows/desktop/SecCNG/cng-algorithm-identifiers
        /// </remarks>
        public static NativeOperationResult<byte[]> SignHash(SafeNCryptHandle hKey, byte[] hash, string hashAlgorithm)
        {
            hKey.EnsureNotNull(nameof(hKey));
            hash.EnsureNotNull(nameof(hash));
            hashAlgorithm.EnsureNotNullOrBlank(nameof(hashAlgorithm));

            // PadPkcs1 builds the padding info naming the hash algorithm, rebuilt for each of the
            // two calls. The first call reports the signature length, which for RSA equals the
            // modulus length, for example 256 bytes for a 2048-bit key.
            return NativeMethods.SafeUse((ref uint size) =>
            {
                size = 0; // must initialize size here
                CryptoLibraryMethods.NCryptSignHash(
                    hKey,
                    CryptoLibraryMethods.PadPkcs1(hashAlgorithm),
                    hash,
                    (uint)hash.Length,
                    null,
                    size,
                    out size,
                    CryptoLibraryMethods.BCRYPT_PAD_FLAGS.PKCS1);
                var output = new SafeProcessHeapByteArrayHandle((int)size);
                var status = CryptoLibraryMethods.NCryptSignHash(
                    hKey,
                    CryptoLibraryMethods.PadPkcs1(hashAlgorithm),
                    hash,
                    (uint)hash.Length,
                    output,
                    size,
                    out size,
                    CryptoLibraryMethods.BCRYPT_PAD_FLAGS.PKCS1);

                return status;
            }, "SignHash");
        }

        public static NativeOperationResult<byte[]> HashAndSignData(SafeNCryptHandle hKey, byte[] data, string hashAlgorithm)
        {
            hKey.EnsureNotNull(nameof(hKey));
            data.EnsureNotNull(nameof(data));
            hashAlgorithm.EnsureNotNullOrBlank(nameof(hashAlgorithm));

            // Same two-pass sizing and PKCS#1 padding as SignHash, but the whole data array goes
            // to NCryptSignData rather than a digest to NCryptSignHash.
            return NativeMethods.SafeUse((ref uint size) =>
            {
                size = 0; // must initialize size here
                CryptoLibraryMethods.NCryptSignData(
                        hKey,
                        CryptoLibraryMethods.PadPkcs1(hashAlgorithm),
                        data,
                        (uint)data.Length,
                        null,
                        size,
                        out size,
                        CryptoLibraryMethods.BCRYPT_PAD_FLAGS.PKCS1);
                var output = new SafeProcessHeapByteArrayHandle((int)size);
                var status = CryptoLibraryMethods.NCryptSignData(
                        hKey,
                        CryptoLibraryMethods.PadPkcs1(hashAlgorithm),
                        data,
                        (uint)data.Length,
                        output,
                        size,
                        out size,
                        CryptoLibraryMethods.BCRYPT_PAD_FLAGS.PKCS1);

                return status;
            }, "HashAndSignData");
        }

        /// <summary>
        /// tagSize is used only in GCM, where it becomes cbTag; in CBC it is ignored, and
        /// chainingMode defaults to CBC.
        /// </summary>
        public static NativeOperationResult<(byte[] encryptedData, byte[] iv)> EncryptData(byte[] data, byte[] hash, int tagSize = 0, ChainingMode chainingMode = ChainingMode.CBC)
        {
            data.EnsureNotNull(nameof(data));
            hash.EnsureNotNull(nameof(hash));

            // Returns the ciphertext (in GCM followed by its tag) and the IV it was made with.
            return NativeMethods.SafeUse((out uint ivLength, ref uint size) =>
            {
                size = 0; // must initialize size here
                IntPtr paddingInfo = IntPtr.Zero;
                // A fresh random IV is made on each call: 12 bytes as the GCM nonce, 16 as the CBC
                // block IV.
                var iv = CryptoLibraryMethods.GenerateRandom(chainingMode == ChainingMode.GCM ? 12 : 16);
                var info = new CryptoLibraryStructs.BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO();

                if (chainingMode == ChainingMode.GCM)
                {
                    // Chaining and Flags are per-thread state, read by the BCryptEncrypt call
                    // below on this same thread.
                    CryptoLibraryMethods.BCryptAlgorithm.Chaining = CryptoLibraryMethods.BCRYPT_CHAIN_MODE_GCM;
                    // In GCM mode the IV is the nonce; the tag follows the ciphertext.
                    info = new CryptoLibraryStructs.BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO()
                    {
                        pbNonce = iv,
                        cbNonce = (uint)iv.Length,
                        dwVersion = CryptoLibraryStructs.BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO_VERSION,
                        dwInfoVersion = CryptoLibraryStructs.BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO_VERSION,
                        cbSize = (uint)Marshal.SizeOf<CryptoLibraryStructs.BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO>(),
                        pbTag = IntPtr.Zero,
                        cbTag = (uint)tagSize
                    };
                    paddingInfo = info.To<CryptoLibraryStructs.BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO>();
                    CryptoLibraryMethods.BCryptAlgorithm.Flags = CryptoLibraryMethods.BCRYPT_BLOCK_PADDING;
                }
                else
                {
                    CryptoLibraryMethods.BCryptAlgorithm.Chaining = CryptoLibraryMethods.BCRYPT_CHAIN_MODE_CBC;
                    CryptoLibraryMethods.BCryptAlgorithm.Flags = CryptoLibraryMethods.BCRYPT_PAD_PKCS1;
                }

                // The first call, with a null output, only writes the ciphertext length into size.
                // It uses the same IV, padding info and flags as the real call, so the length
                // matches.
                CryptoLibraryMethods.BCryptEncrypt(
                    hash,
                    data,
                    (uint)data.Length,
                    paddingInfo,
                    iv,
                    (uint)iv.Length,
                    null,
                    size,
                    out size,
                    CryptoLibraryMethods.BCryptAlgorithm.Flags | CryptoLibraryMethods.BCRYPT_BLOCK_PADDING);
                // The buffer holds the ciphertext plus the IV, and the IV is copied in at offset
                // size before encrypting. For example, 20 bytes of CBC input pad to 32, so the
                // buffer is 48 bytes and bytes 32 to 47 hold the IV.
                var output = new SafeProcessHeapByteArrayHandle((int)size + iv.Length);
                Marshal.Copy(iv, 0, output.DangerousGetHandle() + (int)size, iv.Length);
                var status = CryptoLibraryMethods.BCryptEncrypt(
                    hash,
                    data,
                    (uint)data.Length,
                    paddingInfo,
                    iv,
                    (uint)iv.Length,
                    output,
                    size,
                    out size,
                    CryptoLibraryMethods.BCryptAlgorithm.Flags | CryptoLibraryMethods.BCRYPT_BLOCK_PADDING);

                // The IV sits in the buffer right after the ciphertext.
                ivLength = (uint)iv.Length;
                // ivLength tells how many trailing bytes of the buffer are the IV, so the result
                // can be split back into ciphertext and IV.
                return status;
            }, "EncryptData");
        }

        public static NativeOperationResult<(byte[] privateData, byte[] publicData)> GenerateECDHKeyPair()
        {
            return NativeMethods.SafeUse(() =>
            {
                // An ephemeral key of the ECDH curve, made exportable, and its two key blobs.
                using (var privatePublicKey = CreateEphemeralKey(CryptoLibraryMethods.AsymmetricAlgorithms.ECDH))
                {
                    // Both exports read the same ephemeral key, which is disposed when the using
                    // block ends; Checked throws inside SafeUse if either export failed.
                    var privateData = ExportKeyBlob(privatePublicKey, CryptoLibraryMethods.BCRYPT_ECCPRIVATE_BLOB);
                    var publicData = ExportKeyBlob(privatePublicKey, CryptoLibraryMethods.BCRYPT_ECCPUBLIC_BLOB);
                    return (privateData.Checked(), publicData.Checked());
                }
            }, "GenerateECDHKeyPair");
        }

        public static NativeOperationResult<byte[]> GenerateECDHSharedSecret(byte[] privateKey, byte[] otherPublicKey)
        {
            privateKey.EnsureNotNull(nameof(privateKey));
            otherPublicKey.EnsureNotNull(nameof(otherPublicKey));
 
            return NativeMethods.SafeUse((ref uint secretLength) =>
            {
                // Both keys are blobs as GenerateECDHKeyPair exports them: the other party's public
                // blob is imported here, the private blob by the agreement call.
                CryptoLibraryMethods.ThrowIfFailed(NCryptLibraryMethods.NCryptImportKeyPair(
                    IntPtr.Zero,
                    IntPtr.Zero,
                    CryptoLibraryMethods.BCRYPT_ECCPUBLIC_BLOB,
                    out SafeNCryptHandle secretImportKey,
                    otherPublicKey,
                    (uint)otherPublicKey.Length,
                    CryptoLibraryMethods.NCryptImportFlags.NCRYPT_NONE), "NCryptImportKeyPair");

                // The agreement call sets secretLength to the raw secret's length; the derived
                // key's length replaces it below.
                CryptoLibraryMethods.ThrowIfFailed(CryptoLibraryMethods.NCryptSecretAgreement(
                    privateKey,
                    secretImportKey,
                    out SafeNCryptHandle secretAgreementHandle,
                    out secretLength,
                    CryptoLibraryMethods.NCryptSecretAgreementFlags.NCRYPT_NONE), "NCryptSecretAgreement"); 

                // A single buffer of type KDF_HASH_ALGORITHM names SHA-256 as the hash of the
                // secret, so the derived key is 32 bytes.
                var kdfInfo = new CryptoLibraryStructs.BCryptBufferDesc
                {
                    ulVersion = CryptoLibraryMethods.BCRYPTBUFFER_VERSION,
                    cBuffers = 0x1,
                    pBuffers = new CryptoLibraryStructs.BCryptBuffer
                    {
                        cbBuffer = (uint)Marshal.SizeOf<CryptoLibraryMethods.BCryptAlgorithm>(),
                        BufferType = CryptoLibraryMethods.KDF_HASH_ALGORITHM,
                        pvBuffer = CryptoLibraryMethods.BCryptAlgorithm.SHA256.To()
                    }
                }.To();

                // Two-pass sizing again: the first call with a null output only reports
                // secretResultLength, and the buffer is then allocated at that size.
                CryptoLibraryMethods.NCryptDeriveKey(
                    secretAgreementHandle,
                    CryptoLibraryMethods.KDF_HASH,
                    kdfInfo,
                    null,
                    0x0,
                    out uint secretResultLength,
                    CryptoLibraryMethods.NCryptSecretAgreementFlags.NCRYPT_NONE); 
                // Sized from the first pass; with the SHA-256 hash KDF that is 32 bytes.
                var result = new SafeProcessHeapByteArrayHandle((int)secretResultLength); 
                // The second pass writes the derived key and sets secretLength to the number of
                // bytes it wrote.
                var status = CryptoLibraryMethods.NCryptDeriveKey(
                    secretAgreementHandle,
                    CryptoLibraryMethods.KDF_HASH,
                    kdfInfo,
                    result,
                    secretResultLength,
                    out secretLength,
                    CryptoLibraryMethods.NCryptSecretAgreementFlags.NCRYPT_NONE); 

                return status;

            }, "GenerateECDHSharedSecret");
        }
 
        /// <summary>
        /// Mirrors EncryptData: iv, tagSize and chainingMode have to be those the data was
        /// encrypted with. data is handed whole to BCryptDecrypt, so an IV appended by EncryptData
        /// has to be split off first.
        /// </summary>
        public static NativeOperationResult<byte[]> DecryptData(byte[] data, byte[] hash, byte[] iv, int tagSize = 0, ChainingMode chainingMode = ChainingMode.CBC)
        {
            data.EnsureNotNull(nameof(data));
            hash.EnsureNotNull(nameof(hash));
            // The IV is the CBC IV or the GCM nonce.
            iv.EnsureNotNull(nameof(iv)); 

            return NativeMethods.SafeUse((ref uint size) =>
            {
                size = 0; // must initialize size here
                IntPtr paddingInfo = IntPtr.Zero;
                // Chaining and Flags are set anew on every call, overwriting whatever an earlier
                // encrypt or decrypt left on this thread.
                if (chainingMode == ChainingMode.GCM)
                {
                    CryptoLibraryMethods.BCryptAlgorithm.Chaining = CryptoLibraryMethods.BCRYPT_CHAIN_MODE_GCM;
                    var info = new CryptoLibraryStructs.BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO() { 
                        pbNonce = iv,
                        dwVersion = CryptoLibraryStructs.BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO_VERSION,
                        cbNonce = (uint)iv.Length,
                        dwInfoVersion = CryptoLibraryStructs.BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO_VERSION,
                        cbAuthData = 0,
                        cbMacContext = 0,
                        cbAAD = 0,
                        cbSize = (uint)Marshal.SizeOf<CryptoLibraryStructs.BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO>(),
                        pbTag = IntPtr.Zero,
                        cbTag = (uint)tagSize
                    };
                    paddingInfo = info.To<CryptoLibraryStructs.BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO>(); 
                    CryptoLibraryMethods.BCryptAlgorithm.Flags = CryptoLibraryMethods.BCRYPT_BLOCK_PADDING; 
                }
                else
                { 
                    CryptoLibraryMethods.BCryptAlgorithm.Chaining = CryptoLibraryMethods.BCRYPT_CHAIN_MODE_CBC; 
                    CryptoLibraryMethods.BCryptAlgorithm.Flags = CryptoLibraryMethods.BCRYPT_PAD_PKCS1;
                }

                CryptoLibraryMethods.BCryptDecrypt(
                    hash,
                    data,
                    (uint)data.Length,
                    paddingInfo,
                    iv,
                    (uint)iv.Length,
                    null,
                    size,
                    out size,
                    CryptoLibraryMethods.BCryptAlgorithm.Flags | CryptoLibraryMethods.BCRYPT_BLOCK_PADDING);
                // The buffer is sized from the first pass. The second call then writes into size
                // the count of bytes it reports, replacing the first value.
                var output = new SafeProcessHeapByteArrayHandle((int)size);
                var status = CryptoLibraryMethods.BCryptDecrypt(
                    hash, 
                    data,
                    (uint)data.Length,
                    paddingInfo,
                    iv,
                    (uint)iv.Length,
                    output,
                    size,
                    out size,
                    CryptoLibraryMethods.BCryptAlgorithm.Flags | CryptoLibraryMethods.BCRYPT_BLOCK_PADDING);

                return status;
            }, "DecryptData");
        }
    }
}
