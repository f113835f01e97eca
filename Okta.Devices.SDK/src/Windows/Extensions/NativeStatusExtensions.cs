using Okta.Devices.SDK.WebClient.Payloads.Authentication;
using Okta.Devices.SDK.Windows.Native.Interop;

namespace Okta.Devices.SDK.Windows.Extensions
{
    /// <summary>
    /// Extensions that read the native statuses of the key store and of signature checks.
    /// </summary>
    internal static class NativeStatusExtensions
    {
        private const int TrustENoSignature = unchecked((int)0x800B0100);
        private const int TrustESubjectFormUnknown = unchecked((int)0x800B0003);
        private const int TrustEBadDigest = unchecked((int)0x80096010);
        private const int TrustESubjectNotTrusted = unchecked((int)0x800B0004);
        private const int TrustEExplicitDistrust = unchecked((int)0x800B0111);
        private const int CertEUntrustedRoot = unchecked((int)0x800B0109);
        private const int CertEChaining = unchecked((int)0x800B010A);
        private const int CertERevoked = unchecked((int)0x800B010C);
        private const int CryptERevoked = unchecked((int)0x80092010);
        private const int CertEExpired = unchecked((int)0x800B0101);

        /// <summary>
        /// Tells whether a key store status means the key does not exist.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <returns>True for NTE_BAD_KEYSET and NTE_NO_KEY.</returns>
        public static bool IsKeyNotFoundError(this int status)
        {
            return status == (int)CryptoErrorCode.NteBadKeyset || status == (int)CryptoErrorCode.NteNoKey;
        }

        /// <summary>
        /// Tells whether a key store status means the provider's device is missing or not ready,
        /// as the TPM provider reports on a machine without a usable TPM.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <returns>True for NTE_DEVICE_NOT_READY and NTE_DEVICE_NOT_FOUND.</returns>
        public static bool IsProviderNotReadyError(this int status)
        {
            return status == (int)CryptoErrorCode.NteDeviceNotReady || status == (int)CryptoErrorCode.NteDeviceNotFound;
        }

        /// <summary>
        /// Maps the status of a WinVerifyTrust signature check to the result reported for it.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <returns>The signature validation result.</returns>
        public static BinarySignatureValidationResult GetSignatureValidationResult(this int status)
        {
            switch (status)
            {
                case ErrorCode.SUCCESS:
                    return BinarySignatureValidationResult.Success;
                case TrustENoSignature:
                case TrustESubjectFormUnknown:
                    return BinarySignatureValidationResult.NoSignature;
                case TrustEBadDigest:
                    return BinarySignatureValidationResult.SignatureValidationFailure;
                case TrustESubjectNotTrusted:
                case TrustEExplicitDistrust:
                case CertEUntrustedRoot:
                case CertEChaining:
                    return BinarySignatureValidationResult.UntrustedSignerChain;
                case CertERevoked:
                case CryptERevoked:
                    return BinarySignatureValidationResult.RevokedSigner;
                case CertEExpired:
                    return BinarySignatureValidationResult.ExpiredSigner;
                default:
                    return BinarySignatureValidationResult.UnknownValidationFailure;
            }
        }
    }
}
