/*
 * Declares the ncrypt.dll key storage calls with the names, property strings and flag values
 * passed to them; the one managed method, NCryptImportKeyPair, picks a provider handle and
 * forwards to NCryptImportKey. Every import returns the CNG status as an int instead of throwing,
 * so callers compare it against ErrorCode.SUCCESS. Handles come back as SafeNCryptHandle, so the
 * native handles are released when those wrappers are disposed.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// ncrypt.dll: the key storage functions.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static class NCryptLibraryMethods
    {
        /// <summary>
        /// Provider names for NCryptOpenStorageProvider, the same three providers described by the
        /// Software, TPM and NGC members of KeyProviderType.
        /// </summary>
        internal const string MS_KEY_STORAGE_PROVIDER = "Microsoft Software Key Storage Provider";
        internal const string MS_PLATFORM_CRYPTO_PROVIDER = "Microsoft Platform Crypto Provider";
        internal const string MS_NGC_KEY_STORAGE_PROVIDER = "Microsoft Passport Key Storage Provider";

        /// <summary>
        /// Property names for NCryptGetProperty and NCryptSetProperty; they are matched as the
        /// exact strings shown.
        /// </summary>
        internal const string NCRYPT_LENGTH_PROPERTY = "Length";
        internal const string NCRYPT_IMPL_TYPE_PROPERTY = "Impl Type";
        internal const string NCRYPT_EXPORT_POLICY_PROPERTY = "Export Policy";
        internal const string NCRYPT_WINDOW_HANDLE_PROPERTY = "HWND Handle";
        internal const string NCRYPT_USE_CONTEXT_PROPERTY = "Use Context";
        internal const string NCRYPT_UI_POLICY_PROPERTY = "UI Policy";
        internal const string NCRYPT_PIN_PROPERTY = "SmartCardPin";

        /// <summary>
        /// NCRYPT_SILENT_FLAG goes in a call's dwFlags and tells the provider not to show UI.
        /// </summary>
        internal const uint NCRYPT_SILENT_FLAG = 0x00000040;
        /// <summary>
        /// This and the next constant share the value 0x2 but belong to different fields: this one
        /// is a value of the Export Policy property, the next goes in NCRYPT_UI_POLICY.dwFlags.
        /// Mixing them up passes the right number into the wrong meaning.
        /// </summary>
        internal const uint NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG = 0x00000002;
        internal const uint NCRYPT_UI_FORCE_HIGH_PROTECTION_FLAG = 0x00000002;

        /// <summary>
        /// Imports a key blob, the way BCryptImportKeyPair does: with no provider given, into the
        /// software key storage provider, as an ephemeral key.
        /// </summary>
        internal static int NCryptImportKeyPair(
            IntPtr hProvider,
            IntPtr hImportKey,
            string pszBlobType,
            out SafeNCryptHandle phKey,
            byte[] pbData,
            uint cbData,
            CryptoLibraryMethods.NCryptImportFlags dwFlags)
        {
            // An out parameter must be assigned on every path; if opening the provider fails, the
            // caller gets this null.
            phKey = null;
            // A caller-supplied provider is used as is, through the IntPtr overload of
            // NCryptImportKey, so no provider is opened or closed here.
            if (hProvider != IntPtr.Zero)
            {
                return NCryptImportKey(hProvider, hImportKey, pszBlobType, IntPtr.Zero, out phKey, pbData, cbData, (uint)dwFlags);
            }

            // With no provider given, the software provider is opened just for this import.
            var status = NCryptOpenStorageProvider(out SafeNCryptHandle provider, MS_KEY_STORAGE_PROVIDER, 0);
            // The using disposes the provider handle after the import has returned, on both the
            // success and the failure branch.
            using (provider)
            {
                // A failed open returns that status unchanged, so the caller sees why the import
                // never ran.
                return NativeOperationResult.IsSuccessStatus(status)
                    ? NCryptImportKey(provider, hImportKey, pszBlobType, IntPtr.Zero, out phKey, pbData, cbData, (uint)dwFlags)
                    : status;
            }
        }

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        internal static extern int NCryptOpenStorageProvider(out SafeNCryptHandle phProvider, string pszProviderName, uint dwFlags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        internal static extern int NCryptCreatePersistedKey(SafeNCryptHandle hProvider, out SafeNCryptHandle phKey, string pszAlgId, string pszKeyName, uint dwLegacyKeySpec, uint dwFlags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        internal static extern int NCryptOpenKey(SafeNCryptHandle hProvider, out SafeNCryptHandle phKey, string pszKeyName, uint dwLegacyKeySpec, uint dwFlags);

        [DllImport("ncrypt.dll")]
        internal static extern int NCryptFinalizeKey(SafeNCryptHandle hKey, uint dwFlags);

        [DllImport("ncrypt.dll")]
        internal static extern int NCryptDeleteKey(SafeNCryptHandle hKey, uint dwFlags);

        /// <summary>
        /// The three NCryptSetProperty overloads differ only in how pbInput is marshalled: raw
        /// bytes, a pointer already in native memory, or an NCRYPT_UI_POLICY struct with Unicode
        /// strings.
        /// </summary>
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        internal static extern int NCryptSetProperty(SafeNCryptHandle hObject, string pszProperty, byte[] pbInput, uint cbInput, uint dwFlags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        internal static extern int NCryptSetProperty(SafeNCryptHandle hObject, string pszProperty, IntPtr pbInput, uint cbInput, uint dwFlags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        internal static extern int NCryptSetProperty(SafeNCryptHandle hObject, string pszProperty, ref CryptoLibraryStructs.NCRYPT_UI_POLICY pbInput, uint cbInput, uint dwFlags);

        /// <summary>
        /// Reads a property into a uint, so cbOutput should be 4; this fits numeric properties such
        /// as Length and Impl Type.
        /// </summary>
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        internal static extern int NCryptGetProperty(SafeNCryptHandle hObject, string pszProperty, out uint pbOutput, uint cbOutput, out uint pcbResult, uint dwFlags);

        /// <summary>
        /// The output is an IntPtr, so a caller can pass IntPtr.Zero first to get the size in
        /// pcbResult and then call again with a buffer that size.
        /// </summary>
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        internal static extern int NCryptExportKey(SafeNCryptHandle hKey, IntPtr hExportKey, string pszBlobType, IntPtr pParameterList, IntPtr pbOutput, uint cbOutput, out uint pcbResult, uint dwFlags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        internal static extern int NCryptImportKey(SafeNCryptHandle hProvider, IntPtr hImportKey, string pszBlobType, IntPtr pParameterList, out SafeNCryptHandle phKey, byte[] pbData, uint cbData, uint dwFlags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        internal static extern int NCryptImportKey(IntPtr hProvider, IntPtr hImportKey, string pszBlobType, IntPtr pParameterList, out SafeNCryptHandle phKey, byte[] pbData, uint cbData, uint dwFlags);

        [DllImport("ncrypt.dll")]
        internal static extern int NCryptEncrypt(SafeNCryptHandle hKey, byte[] pbInput, uint cbInput, IntPtr pPaddingInfo, IntPtr pbOutput, uint cbOutput, out uint pcbResult, uint dwFlags);

        [DllImport("ncrypt.dll")]
        internal static extern int NCryptDecrypt(SafeNCryptHandle hKey, byte[] pbInput, uint cbInput, IntPtr pPaddingInfo, IntPtr pbOutput, uint cbOutput, out uint pcbResult, uint dwFlags);

        /// <summary>
        /// The padding info is a class, so it is marshalled by reference as the pointer CNG
        /// expects.
        /// </summary>
        [DllImport("ncrypt.dll")]
        internal static extern int NCryptSignHash(SafeNCryptHandle hKey, CryptoLibraryStructs.BCRYPT_PKCS1_PADDING_INFO pPaddingInfo, byte[] pbHashValue, uint cbHashValue, IntPtr pbSignature, uint cbSignature, out uint pcbResult, uint dwFlags);

        [DllImport("ncrypt.dll")]
        internal static extern int NCryptVerifySignature(SafeNCryptHandle hKey, CryptoLibraryStructs.BCRYPT_PKCS1_PADDING_INFO pPaddingInfo, byte[] pbHashValue, uint cbHashValue, byte[] pbSignature, uint cbSignature, uint dwFlags);

        /// <summary>
        /// The agreed secret handle this returns is the hSharedSecret that NCryptDeriveKey takes.
        /// </summary>
        [DllImport("ncrypt.dll")]
        internal static extern int NCryptSecretAgreement(SafeNCryptHandle hPrivKey, SafeNCryptHandle hPubKey, out SafeNCryptHandle phAgreedSecret, uint dwFlags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        internal static extern int NCryptDeriveKey(SafeNCryptHandle hSharedSecret, string pwszKDF, IntPtr pParameterList, IntPtr pbDerivedKey, uint cbDerivedKey, out uint pcbResult, uint dwFlags);
    }
}
