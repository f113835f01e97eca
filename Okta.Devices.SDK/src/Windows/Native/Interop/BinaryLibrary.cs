/*
 * Runs an Authenticode check on one image file through WinVerifyTrust and collects the certificate
 * chain of its first signer. The verify call leaves provider state in WINTRUST_DATA.hWVTStateData.
 * The WTHelper functions read the signer and its chain out of that state, and a second
 * WinVerifyTrust call with the close action releases it, so certificates must be copied out before
 * the close. The chain is read whatever status the check returned. A failure to load the library
 * or a certificate comes back as a status carrying the exception's HResult instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// This class encapsulates the Authenticode checks of wintrust.dll.
    /// </summary>
    /// <remarks>
    /// WinVerifyTrust Reference:
    /// https://learn.microsoft.com/en-us/windows/win32/api/wintrust/nf-wintrust-winverifytrust
    /// </remarks>
    internal static class BinaryLibrary
    {
        /// <summary>
        /// Verification runs without UI and without revocation checks, and limits URL retrieval to
        /// the cache.
        /// </summary>
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        /// <summary>
        /// Second action on the same WINTRUST_DATA: it releases the state that the verify action
        /// stored in hWVTStateData.
        /// </summary>
        private const uint WTD_STATEACTION_CLOSE = 2;
        private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x1000;

        /// <summary>
        /// Action id passed to both WinVerifyTrust calls; it selects the generic Authenticode
        /// verification policy.
        /// </summary>
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Checks the Authenticode signature of an executable image.
        /// </summary>
        /// <param name="imagePath">The full path of the image.</param>
        /// <returns>
        /// The WinVerifyTrust status, and the certificates of the signer's chain, signer first
        /// (empty when the image has no signer). The caller owns the certificates.
        /// </returns>
        public static NativeOperationResult<IEnumerable<X509Certificate2>> ValidateBinaryImageSignature(string imagePath)
        {
            // Created before the try so that the catch can return whatever certificates were
            // collected before a failure.
            var certificates = new List<X509Certificate2>();
            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                pcwszFilePath = imagePath,
            };
            // Unmanaged copy of fileInfo that data.pFile points to. It is released only in the
            // outer finally, after the close call.
            var filePointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            var action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = filePointer,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_CACHE_ONLY_URL_RETRIEVAL,
            };

            try
            {
                // Marshals the path into a new unmanaged string inside the block. The flag is
                // false because the fresh block holds no earlier structure to free.
                Marshal.StructureToPtr(fileInfo, filePointer, false);
                // The status becomes the result, but the signer chain below is read regardless of
                // it, so an unsuccessful check can still return certificates.
                var status = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
                try
                {
                    var providerData = WTHelperProvDataFromStateData(data.hWVTStateData);
                    // Asks for signer 0 and no countersigner. A zero provider data or signer
                    // leaves the list empty.
                    var signer = providerData == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvSignerFromChain(providerData, 0, false, 0);
                    if (signer != IntPtr.Zero)
                    {
                        var signerData = (CRYPT_PROVIDER_SGNR)Marshal.PtrToStructure(signer, typeof(CRYPT_PROVIDER_SGNR));
                        for (uint i = 0; i < signerData.csCertChain; i++)
                        {
                            var providerCert = WTHelperGetProvCertFromChain(signer, i);
                            // Chain entries that cannot be read are skipped, so the list can hold
                            // fewer than csCertChain certificates.
                            if (providerCert != IntPtr.Zero)
                            {
                                var certData = (CRYPT_PROVIDER_CERT)Marshal.PtrToStructure(providerCert, typeof(CRYPT_PROVIDER_CERT));
                                // The certificate context is duplicated, so it outlives the state released below.
                                certificates.Add(new X509Certificate2(certData.pCert));
                            }
                        }
                    }
                }
                finally
                {
                    // Must run after the certificates are copied, because the signer and
                    // certificate pointers point into the state that this call releases.
                    data.dwStateAction = WTD_STATEACTION_CLOSE;
                    WinVerifyTrust(IntPtr.Zero, ref action, ref data);
                }

                return new NativeOperationResult<IEnumerable<X509Certificate2>>(status, nameof(WinVerifyTrust), certificates);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is CryptographicException)
            {
                // Reports a missing wintrust.dll or entry point, or a certificate that cannot be
                // loaded, through the exception's HResult.
                return new NativeOperationResult<IEnumerable<X509Certificate2>>(ex.HResult, nameof(WinVerifyTrust), certificates, ex.Message);
            }
            finally
            {
                // Frees the path string written by StructureToPtr before freeing the block that
                // holds it; in the reverse order the path pointer would be read from freed memory.
                Marshal.DestroyStructure(filePointer, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(filePointer);
            }
        }

        /// <summary>
        /// Field order and types must match the native WINTRUST_FILE_INFO, because its size is
        /// written to cbStruct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// The leading members of CRYPT_PROVIDER_SGNR, up to the signer's chain.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CRYPT_PROVIDER_SGNR
        {
            /// <summary>
            /// Only these leading fields are read. Their order must match the native structure so
            /// that csCertChain and pasCertChain are read at their native offsets.
            /// </summary>
            public uint cbStruct;
            public System.Runtime.InteropServices.ComTypes.FILETIME sftVerifyAsOf;
            public uint csCertChain;
            public IntPtr pasCertChain;
        }

        /// <summary>
        /// The leading members of CRYPT_PROVIDER_CERT, up to its certificate context.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CRYPT_PROVIDER_CERT
        {
            public uint cbStruct;
            public IntPtr pCert;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid actionId, ref WINTRUST_DATA data);

        [DllImport("wintrust.dll")]
        private static extern IntPtr WTHelperProvDataFromStateData(IntPtr stateData);

        [DllImport("wintrust.dll")]
        private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr providerData, uint signerIndex, [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);

        [DllImport("wintrust.dll")]
        private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, uint certIndex);
    }
}
