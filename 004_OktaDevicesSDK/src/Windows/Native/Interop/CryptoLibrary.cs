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
        public static NativeOperationResult<string> BinaryToString(byte[] pbBinary, int encodingFlags)
        {
            // Rejected before the native call because the length is read from the array.
            pbBinary.EnsureNotNull(nameof(pbBinary));

            return NativeMethods.SafeUse(() => 
            {
                return CryptoLibraryMethods.BinaryToString(pbBinary, (int)pbBinary.Length, encodingFlags);
            }, "BinaryToString");
        }

        public static NativeOperationResult<string> GetRsaPublicKeyExponent(SafeNCryptHandle hKey)
        {
            hKey.EnsureNotNull(nameof(hKey));

            return NativeMethods.SafeUse(() =>
            {
                // Both the message blob and the public blob type are passed to the export; the
                // result is read as a BCRYPT_RSAPUBLIC_BLOB layout.
                var keyParamBlob = ExportRsaPublicKeyBlob(hKey, CryptoLibraryMethods.BCRYPT_MESSAGE_RSAPUBLIC_BLOB, CryptoLibraryMethods.BCRYPT_RSAPUBLIC_BLOB);

                // Throw stops here on a failed export, so From never parses an empty or partial
                // blob.
                keyParamBlob.Throw();

                var exp = keyParamBlob.Value.From<CryptoLibraryStructs.BCRYPT_RSAPUBLIC_BLOB>().PublicExponent;

                // The exponent bytes come back as a Base64 string.
                var exponent = CryptoLibraryMethods.BinaryToString(exp, (int)exp.Length, CryptoLibrary.CRYPT_STRING.BASE64);

                return exponent;

            }, "GetRsaPublicKeyExponent");
        }

        public static NativeOperationResult<string> GetRsaPublicKeyModulus(SafeNCryptHandle hKey)
        {
            hKey.EnsureNotNull(nameof(hKey));

            return NativeMethods.SafeUse(() =>
            {
                var keyParamBlob = ExportRsaPublicKeyBlob(hKey, CryptoLibraryMethods.BCRYPT_MESSAGE_RSAPUBLIC_BLOB, CryptoLibraryMethods.BCRYPT_RSAPUBLIC_BLOB);

                keyParamBlob.Throw();

                // Same export and parse as the exponent, but the Modulus field is taken.
                var mod = keyParamBlob.Value.From<CryptoLibraryStructs.BCRYPT_RSAPUBLIC_BLOB>().Modulus;

                var modulus = CryptoLibraryMethods.BinaryToString(mod, (int)mod.Length, CryptoLibrary.CRYPT_STRING.BASE64);

                return modulus;

            }, "GetRsaPublicKeyModulus");
        }

        public static bool FreeNCryptObject(IntPtr handle)
        {
            // A zero handle returns false without calling NCryptFreeObject, so freeing an unset
            // handle is only reported, never attempted.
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
                        CryptoLibraryMethods.BCRYPT_HASH_FLAGS.None,
                        pswAlgorithm);

                // Only the second call's status is returned; a failure in the sizing call shows up
                // as a failed or empty second call.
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

            return NativeMethods.SafeUse((ref uint size) =>
            {
                size = 0; // must initialize size here
                // Sizing pass: the null output makes NCryptSignHash report the signature length
                // through out size, for example 256 bytes for a 2048-bit RSA key.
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

            return NativeMethods.SafeUse((ref uint size) =>
            {
                size = 0; // must initialize size here
                // Same two-pass sizing as SignHash, but NCryptSignData hashes the data itself, so
                // raw data is passed instead of a digest.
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

        public static NativeOperationResult<(byte[] encryptedData, byte[] tag)> EncryptData(byte[] data, byte[] hash, int tagSize = 0, ChainingMode chainingMode = ChainingMode.CBC)
        {
            data.EnsureNotNull(nameof(data));
            hash.EnsureNotNull(nameof(hash));

            // Returns the ciphertext and a tag whose length is reported through tagLength.
            return NativeMethods.SafeUse((out uint tagLength, ref uint size) =>
            {
                size = 0; // must initialize size here
                IntPtr paddingInfo = IntPtr.Zero;
                var info = new CryptoLibraryStructs.BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO();

                if (chainingMode == ChainingMode.GCM)
                {
                    // Chaining and Flags are static state shared by every call, so concurrent
                    // encrypt or decrypt calls in different modes can disturb each other.
                    CryptoLibraryMethods.BCryptAlgorithm.Chaining = CryptoLibraryMethods.BCRYPT_CHAIN_MODE_GCM;
                    // In GCM mode only the tag length is set here; no nonce is supplied.
                    info = new CryptoLibraryStructs.BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO()
                    {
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
                    // CBC mode uses PKCS#1 padding flags; BCRYPT_BLOCK_PADDING is added to the
                    // flags in both calls below whatever the mode.
                    CryptoLibraryMethods.BCryptAlgorithm.Flags = CryptoLibraryMethods.BCRYPT_PAD_PKCS1;
                }

                // Sizing pass with a null output: BCryptEncrypt reports the padded ciphertext
                // length through out size.
                CryptoLibraryMethods.BCryptEncrypt(
                    hash,
                    data,
                    (uint)data.Length,
                    paddingInfo,
                    null,
                    0,
                    null,
                    (uint)size,
                    out size,
                    CryptoLibraryMethods.BCryptAlgorithm.Flags | CryptoLibraryMethods.BCRYPT_BLOCK_PADDING);
                var output = new SafeProcessHeapByteArrayHandle((int)size);
                var status = CryptoLibraryMethods.BCryptEncrypt(
                    hash,
                    data,
                    (uint)data.Length,
                    paddingInfo,
                    null,
                    0,
                    output,
                    size,
                    out size,
                    CryptoLibraryMethods.BCryptAlgorithm.Flags | CryptoLibraryMethods.BCRYPT_BLOCK_PADDING);

                // The requested tag size is echoed back; with the default tagSize of 0 the
                // reported tag length is 0.
                tagLength = info.cbTag;
                return status;
            }, "EncryptData");
        }

        public static NativeOperationResult<(byte[] privateData, byte[] publicData)> GenerateECDHKeyPair()
        {
            return NativeMethods.SafeUse((out uint publicLength, ref uint secretLength) =>
            {
                // The key blob is built from the shared ECDH magic value.
                var magics = CryptoLibraryMethods.BCryptAlgorithm.ECDH.Magic;
                // Coordinate length used to size the import buffer: blob header + secretLength + 2
                // * publicLength bytes, with publicLength fixed at 4.
                publicLength = 0x4;
                var blob = new CryptoLibraryStructs.BCRYPT_ECCKEY_BLOB
                {
                    Magic = magics,
                    KeyLength = (uint)secretLength
                };
                IntPtr lpParameter = blob.To<CryptoLibraryStructs.BCRYPT_ECCKEY_BLOB>();
                // The import result is not checked; failures only appear through the export status
                // returned below.
                NCryptLibraryMethods.NCryptImportKeyPair(
                    IntPtr.Zero,
                    IntPtr.Zero,
                    CryptoLibraryMethods.AsymmetricAlgorithms.ECDH,
                    out SafeNCryptHandle privatePublicKey,
                    lpParameter, 
                    (uint)Marshal.SizeOf<CryptoLibraryStructs.BCRYPT_ECCKEY_BLOB>() + secretLength + 2 * publicLength,
                    CryptoLibraryMethods.NCryptImportFlags.NCRYPT_NO_KEY_VALIDATION); 

                var privateData = ExportKeyBlob(privatePublicKey, "ECCPrivateBlob");  
                var publicData = ExportKeyBlob(privatePublicKey, "ECCPublicBlob" ); 

                // Only the private export's status is returned; a failed public export does not
                // change the result.
                return privateData.Code; 

            }, "GenerateECDHKeyPair");
        }

        public static NativeOperationResult<byte[]> GenerateECDHSharedSecret(byte[] privateKey, byte[] otherPublicKey)
        {
            privateKey.EnsureNotNull(nameof(privateKey));
            otherPublicKey.EnsureNotNull(nameof(otherPublicKey));
 
            return NativeMethods.SafeUse((ref uint secretLength) =>
            {
                var publicLength = (uint)otherPublicKey.Length; 
                // Recovers the private scalar length from the blob size: total length minus header
                // minus two coordinates. For example 104 - 8 - 2 * 32 = 32 when publicLength is
                // 32.
                secretLength = (uint)(privateKey.Length - Marshal.SizeOf<CryptoLibraryStructs.BCRYPT_ECCKEY_BLOB>() - 2 * publicLength);
                var keyBlob = new CryptoLibraryStructs.BCRYPT_ECCKEY_BLOB
                {
                    Magic = CryptoLibraryMethods.BCryptAlgorithm.ECDH.Magic,
                    KeyLength = (uint)secretLength
                };

                IntPtr lpParameter = keyBlob.To<CryptoLibraryStructs.BCRYPT_ECCKEY_BLOB>();
                NCryptLibraryMethods.NCryptImportKeyPair(
                    IntPtr.Zero,
                    IntPtr.Zero,
                    CryptoLibraryMethods.AsymmetricAlgorithms.ECDH,
                    out SafeNCryptHandle secretImportKey,
                    lpParameter,
                    (uint)Marshal.SizeOf<CryptoLibraryStructs.BCRYPT_ECCKEY_BLOB>() + secretLength + 2 * publicLength,
                    CryptoLibraryMethods.NCryptImportFlags.NCRYPT_NO_KEY_VALIDATION);

                // The agreement call overwrites secretLength, so the value computed above only
                // sizes the import.
                CryptoLibraryMethods.NCryptSecretAgreement(
                    privateKey,
                    secretImportKey,
                    out SafeNCryptHandle secretAgreementHandle,
                    out secretLength,
                    CryptoLibraryMethods.NCryptSecretAgreementFlags.NCRYPT_NONE); 

                // A single buffer of type KDF_SECRET_PREPEND is passed, pointing at the marshalled
                // SHA-256 value.
                var kdfInfo = new CryptoLibraryStructs.BCryptBufferDesc
                {
                    ulVersion = CryptoLibraryMethods.BCRYPTBUFFER_VERSION,
                    cBuffers = 0x1,
                    pBuffers = new CryptoLibraryStructs.BCryptBuffer
                    {
                        cbBuffer = (uint)Marshal.SizeOf<CryptoLibraryMethods.BCryptAlgorithm>(),
                        BufferType = CryptoLibraryMethods.KDF_SECRET_PREPEND,
                        pvBuffer = CryptoLibraryMethods.BCryptAlgorithm.SHA256.To()
                    }
                }.To();

                // Two-pass sizing again: the first call with a null output only reports
                // secretResultLength, and the managed array is then allocated at that size.
                CryptoLibraryMethods.NCryptDeriveKey(
                    secretAgreementHandle,
                    CryptoLibraryMethods.KDF_HASH,
                    kdfInfo,
                    null,
                    0x0,
                    out uint secretResultLength,
                    CryptoLibraryMethods.NCryptSecretAgreementFlags.NCRYPT_NONE); 
                var result = new byte[secretResultLength]; 
                var status = CryptoLibraryMethods.NCryptDeriveKey(
                    secretAgreementHandle,
                    CryptoLibraryMethods.KDF_HASH,
                    kdfInfo,
                    result,
                    secretResultLength,
                    out secretLength,
                    CryptoLibraryMethods.NCryptSecretAgreementFlags.NCRYPT_NONE); 

                // Only the derive status is returned; the import and agreement results are not
                // checked on their own.
                return status;

            }, "GenerateECDHSharedSecret");
        }
 
        public static NativeOperationResult<byte[]> DecryptData(byte[] data, byte[] hash, byte[] iv, int tagSize = 0, ChainingMode chainingMode = ChainingMode.CBC)
        {
            data.EnsureNotNull(nameof(data));
            hash.EnsureNotNull(nameof(hash));
            // The IV is required even in CBC mode, where it is never passed to BCryptDecrypt.
            iv.EnsureNotNull(nameof(iv)); 

            return NativeMethods.SafeUse((ref uint size) =>
            {
                size = 0; // must initialize size here
                IntPtr paddingInfo = IntPtr.Zero;
                if (chainingMode == ChainingMode.GCM)
                {
                    CryptoLibraryMethods.BCryptAlgorithm.Chaining = CryptoLibraryMethods.BCRYPT_CHAIN_MODE_GCM;
                    // In GCM mode the IV is the nonce, and the tag length comes from tagSize; no
                    // associated data is given.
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

                // Sizing pass: with a null output, BCryptDecrypt reports the plaintext length
                // through out size before the buffer is allocated.
                CryptoLibraryMethods.BCryptDecrypt(
                    hash,
                    data,
                    (uint)data.Length,
                    paddingInfo,
                    null,
                    (uint)0,
                    null,
                    (uint)size,
                    out size,
                    CryptoLibraryMethods.BCryptAlgorithm.Flags | CryptoLibraryMethods.BCRYPT_BLOCK_PADDING);
                var output = new SafeProcessHeapByteArrayHandle((int)size);
                var status = CryptoLibraryMethods.BCryptDecrypt(
                    hash, 
                    data,
                    (uint)data.Length,
                    paddingInfo,
                    null,
                    (uint)0,
                    output,
                    size,
                    out size,
                    CryptoLibraryMethods.BCryptAlgorithm.Flags | CryptoLibraryMethods.BCRYPT_BLOCK_PADDING);

                return status;
            }, "DecryptData");
        }
    }
}
