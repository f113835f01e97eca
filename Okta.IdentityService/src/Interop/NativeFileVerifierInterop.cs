using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Okta.IdentityService.Interop
{
    // Use the WinVerifyTrust API to check the authenticode signature of a given file.
    internal class NativeFileVerifierInterop
    {
        /// <summary>
        /// Action GUID handed to WinVerifyTrust; it is copied into native memory before each call,
        /// so the static is never passed by reference.
        /// </summary>
        private static Guid WINTRUST_ACTION_GUID = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

        private const int WTD_UI_NONE = 2;
        private const int WTD_CHOICE_FILE = 1;
        private const int WTD_REVOKE_NONE = 0;
        private const int WTD_STATEACTION_IGNORE = 0x00000000;
        private const int WTD_STATEACTION_VERIFY = 0x00000001;
        private const int WTD_STATEACTION_CLOSE = 0x00000002;
        private const int WTD_REVOCATION_CHECK_NONE = 0x00000010;
        private const int WTD_UICONTEXT_INSTALL = 1;

        private const int WSS_VERIFY_SPECIFIC = 0x00000001;
        private const int WSS_GET_SECONDARY_SIG_COUNT = 0x00000002;

        /// <summary>
        /// Returns the signing certificate only when the file passes WinVerifyTrust and carries
        /// exactly one signature; every failure is thrown as ArgumentException.
        /// </summary>
        internal static X509Certificate2 VerifyAndGetSigningCertificate(string fileName)
        {
            // INVALID_HANDLE_VALUE (-1), which is not equivalent to IntPtr.Zero.
            IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
            var WINTRUST_ACTION_GENERIC_VERIFY_V2 = WINTRUST_ACTION_GUID;
            var guidBytes = WINTRUST_ACTION_GENERIC_VERIFY_V2.ToByteArray();

            IntPtr guidPtr = IntPtr.Zero;
            IntPtr filePathPtr = IntPtr.Zero;
            IntPtr sigSettingsPtr = IntPtr.Zero;
            IntPtr wintrustDataPtr = IntPtr.Zero;

            // pFile is replaced below with a native WINTRUST_FILE_INFO buffer, so the IntPtr.Zero
            // captured here from filePathPtr is never what gets sent.
            NativeMethods.WINTRUST_DATA wintrustData = new NativeMethods.WINTRUST_DATA
            {
                cbStruct = Marshal.SizeOf(typeof(NativeMethods.WINTRUST_DATA)),

                // Disable UI.
                pPolicyCallbackData = IntPtr.Zero,
                pSIPClientData = IntPtr.Zero,
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE, //No revokation checking since it requires network access.
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = filePathPtr,

                // Verify signature details.
                dwStateAction = WTD_STATEACTION_IGNORE,
                hWVTStateData = IntPtr.Zero,
                pwszURLReference = IntPtr.Zero,
                dwProvFlags = WTD_REVOCATION_CHECK_NONE,
                dwUIContext = WTD_UICONTEXT_INSTALL,
                pSignatureSettings = IntPtr.Zero
            };

            try
            {
                // ************************ STEP 1 *************************** //
                // Allocate memory for WINTRUST_FILE_INFO structure.
                filePathPtr = Marshal.StringToHGlobalAuto(fileName);

                NativeMethods.WINTRUST_FILE_INFO fileInfo = new NativeMethods.WINTRUST_FILE_INFO
                {
                    cbStruct = Marshal.SizeOf(typeof(NativeMethods.WINTRUST_FILE_INFO)),
                    pcwszFilePath = filePathPtr,
                    hFile = IntPtr.Zero
                };

                fileInfo.pgKnownSubject = IntPtr.Zero;

                // Allocate pFile, used to pass to WinVerifyTrust.
                // WINTRUST_DATA needs a pointer to a WINTRUST_FILE_INFO.
                wintrustData.pFile = Marshal.AllocHGlobal(fileInfo.cbStruct);
                // The native buffer receives a copy of fileInfo, so later edits to the managed
                // struct do not reach WinVerifyTrust unless it is marshalled again.
                Marshal.StructureToPtr(fileInfo, wintrustData.pFile, false);

                // ************************ STEP 2 *************************** //
                // Allocate memory for WINTRUST_SIGNATURE_SETTINGS structure
                NativeMethods.WINTRUST_SIGNATURE_SETTINGS signatureSettings = new NativeMethods.WINTRUST_SIGNATURE_SETTINGS();

                signatureSettings.cbStruct = Marshal.SizeOf(typeof(NativeMethods.WINTRUST_SIGNATURE_SETTINGS));

                // Not strictly needed, since we're setting to 0, but for posterity.
                signatureSettings.dwIndex = 0;

                // Retrieve the number of secondary signatures.
                signatureSettings.dwFlags = WSS_GET_SECONDARY_SIG_COUNT;

                signatureSettings.cSecondarySigs = 0;

                signatureSettings.dwVerifiedSigIndex = 0;

                signatureSettings.pCryptoPolicy = IntPtr.Zero;

                sigSettingsPtr = Marshal.AllocHGlobal(signatureSettings.cbStruct);
                //Marshal the managed struct to the native memory pointer.
                Marshal.StructureToPtr(signatureSettings, sigSettingsPtr, false);
                // WinVerifyTrust writes cSecondarySigs into this native buffer, which is why it is
                // read back with PtrToStructure after the first call.
                wintrustData.pSignatureSettings = sigSettingsPtr;

                // ************************ STEP 3 *************************** //
                // Verify the file using the guidPtr,
                // which represents the generic verifier for signed files.

                // Marshal the GUID_ACTION to unmanaged memory
                guidPtr = Marshal.AllocHGlobal(guidBytes.Length);
                // The GUID is copied as its 16 raw bytes; WinVerifyTrust takes a pointer to the
                // GUID, not a managed Guid.
                Marshal.Copy(guidBytes, 0, guidPtr, guidBytes.Length);

                // Marshal wintrustData to native memory pointer.
                wintrustDataPtr = Marshal.AllocHGlobal(wintrustData.cbStruct);
                // Marshalled only after pFile and pSignatureSettings are set, because the native
                // copy is all WinVerifyTrust sees.
                Marshal.StructureToPtr(wintrustData, wintrustDataPtr, false);

                // ************************ WINVERIFYTRUST CALL *************************** //
                // call WinVerifyTrust with our guidPtr and wintrustData objects.
                int win_trust_action_success = NativeMethods.WinVerifyTrust(INVALID_HANDLE_VALUE, guidPtr, wintrustDataPtr);
                // ******************** END WINVERIFYTRUST CALL *********************** //

                //process results of WinVerifyTrust
                if (win_trust_action_success != 0)
                {
                    throw new ArgumentException($"File {fileName} failed verification");
                }

                signatureSettings = (NativeMethods.WINTRUST_SIGNATURE_SETTINGS)Marshal.PtrToStructure(sigSettingsPtr, typeof(NativeMethods.WINTRUST_SIGNATURE_SETTINGS));
                // cSecondarySigs leaves out the primary signature, so a file with one nested
                // signature gives 1 + 1 = 2 and is rejected.
                int countSigs = signatureSettings.cSecondarySigs + 1;

                // Files with more than one signature are refused, so the certificate read below
                // can only come from the primary signer.
                if (countSigs > 1)
                {
                    throw new ArgumentException($"Found {countSigs} signatures in file {fileName}");
                }

                // ********************* END PROCESSING ******************************

                // Another call to WinVerifyTrust.
                // We need to populate hWVTStateData and dwStateAction propertoes
                // of wintrustData in order to read the certificate information
                // ********************* START PROCESSING ******************************

                // Populate the signature settings structure
                signatureSettings.dwIndex = 0;
                // The second call checks only signature index 0, the primary one counted above.
                signatureSettings.dwFlags = WSS_VERIFY_SPECIFIC;


                Marshal.StructureToPtr(signatureSettings, sigSettingsPtr, false);

                // Without STATEACTION_VERIFY no hWVTStateData is returned, and the provider and
                // signer data below could not be read.
                wintrustData.dwStateAction = WTD_STATEACTION_VERIFY;
                wintrustData.hWVTStateData = IntPtr.Zero;
                Marshal.StructureToPtr(wintrustData, wintrustDataPtr, false);

                // ************************ WINVERIFYTRUST CALL *************************** //

                // Call WinVerifyTrust with the new data
                win_trust_action_success = NativeMethods.WinVerifyTrust(INVALID_HANDLE_VALUE, guidPtr, wintrustDataPtr);
                if (win_trust_action_success != 0)
                {
                    throw new ArgumentException(string.Format("{0} failed to read certificate. HRESULT {1}.", fileName, win_trust_action_success));
                }

                // Read back to pick up the hWVTStateData handle that WinVerifyTrust wrote into the
                // native struct.
                wintrustData = (NativeMethods.WINTRUST_DATA)Marshal.PtrToStructure(wintrustDataPtr, typeof(NativeMethods.WINTRUST_DATA));

                // ******************** END WINVERIFYTRUST CALL *********************** //
                // ***************** START LOOKING AT CRYPT32 STRUCTURES ****************** //

                // Actually get the structure pointers that we want.
                IntPtr providerDataPtr = NativeMethods.WTHelperProvDataFromStateData(wintrustData.hWVTStateData);

                NativeMethods.CRYPT_PROVIDER_DATA providerData = (NativeMethods.CRYPT_PROVIDER_DATA)Marshal.PtrToStructure(providerDataPtr, typeof(NativeMethods.CRYPT_PROVIDER_DATA));

                int iSigner = 0;
                bool fCounterSigner = false;
                var signerIdx = 0;
                // Signer 0, not a countersigner, first chain element: the primary signer and its
                // leaf certificate.
                IntPtr signerPtr = NativeMethods.WTHelperGetProvSignerFromChain(
                    providerDataPtr,
                    iSigner,
                    fCounterSigner,
                    signerIdx);

                NativeMethods.CRYPT_PROVIDER_SGNR signerStruct = (NativeMethods.CRYPT_PROVIDER_SGNR)Marshal.PtrToStructure(signerPtr, typeof(NativeMethods.CRYPT_PROVIDER_SGNR));

                IntPtr pSignerInfo = signerStruct.psSigner;
                NativeMethods.CMSG_SIGNER_INFO certInfoStruct = (NativeMethods.CMSG_SIGNER_INFO)Marshal.PtrToStructure(pSignerInfo, typeof(NativeMethods.CMSG_SIGNER_INFO));

                // Here's where we get the actual certificate.
                IntPtr certProviderPtr = NativeMethods.WTHelperGetProvCertFromChain(signerPtr, iSigner);
                NativeMethods.CRYPT_PROVIDER_CERT theCert = (NativeMethods.CRYPT_PROVIDER_CERT)Marshal.PtrToStructure(certProviderPtr, typeof(NativeMethods.CRYPT_PROVIDER_CERT));
                // A zero or negative cbStruct is treated as no certificate being present.
                if (theCert.cbStruct <= 0)
                {
                    throw new ArgumentException(fileName + " failed to retrive singing certificate.");
                }

                // Built from the CERT_CONTEXT pointer while the verify state is still open; the
                // finally block closes that state only after this.
                return new X509Certificate2(theCert.pCert);

            }
            finally
            {
                // Release the verification state before the native buffers are freed.
                if (wintrustDataPtr != IntPtr.Zero && guidPtr != IntPtr.Zero)
                {
                    // Closing releases hWVTStateData. The managed wintrustData holds the handle
                    // only if the read-back at the earlier line ran; otherwise it still holds
                    // zero.
                    wintrustData.dwStateAction = WTD_STATEACTION_CLOSE;
                    Marshal.StructureToPtr(wintrustData, wintrustDataPtr, false);
                    // The return value is ignored, because this call only releases state and any
                    // earlier exception must not be hidden.
                    NativeMethods.WinVerifyTrust(INVALID_HANDLE_VALUE, guidPtr, wintrustDataPtr);
                }

                // Free all the pointers that were created.
                Marshal.FreeHGlobal(filePathPtr);
                // pFile is freed through the managed copy, which keeps the same pointer after the
                // read-back because WinVerifyTrust does not change it.
                if (wintrustData.pFile != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(wintrustData.pFile);
                }
                if (sigSettingsPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(sigSettingsPtr);
                }
                if (guidPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(guidPtr);
                }
                if (wintrustDataPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(wintrustDataPtr);
                }
            }
        }
    }
}
