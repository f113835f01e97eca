using System.Runtime.InteropServices;
using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// This class reads the TPM through the Microsoft Platform Crypto Provider of ncrypt.dll.
    /// </summary>
    /// <remarks>
    /// Platform Crypto Provider properties:
    /// https://learn.microsoft.com/en-us/windows/win32/seccng/key-storage-property-identifiers
    /// </remarks>
    internal static class TpmLibrary
    {
        private const string PlatformCryptoProvider = "Microsoft Platform Crypto Provider";

        /// <summary>
        /// NCRYPT_PCP_EKPUB_PROPERTY: the public part of the TPM's endorsement key.
        /// </summary>
        private const string EndorsementKeyPublicProperty = "PCP_EKPUB";

        /// <summary>
        /// Gets the SHA-256 hash of the TPM's endorsement public key, which stays the same for the
        /// life of the TPM.
        /// </summary>
        /// <returns>The hash, base64 encoded without padding.</returns>
        public static NativeOperationResult<string> GetHardwareKeyHash()
        {
            return NativeMethods.SafeUse(
                () =>
                {
                    Marshal.ThrowExceptionForHR(NCryptLibraryMethods.NCryptOpenStorageProvider(out var provider, PlatformCryptoProvider, 0));
                    using (provider)
                    {
                        Marshal.ThrowExceptionForHR(NCryptGetProperty(provider, EndorsementKeyPublicProperty, null, 0, out var size, 0));
                        var endorsementKey = new byte[size];
                        Marshal.ThrowExceptionForHR(NCryptGetProperty(provider, EndorsementKeyPublicProperty, endorsementKey, size, out size, 0));
                        return endorsementKey.CreateSha256Hash().ToBase64NoPadding();
                    }
                },
                nameof(GetHardwareKeyHash));
        }

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int NCryptGetProperty(SafeNCryptHandle hObject, string pszProperty, byte[] pbOutput, uint cbOutput, out uint pcbResult, uint dwFlags);
    }
}
