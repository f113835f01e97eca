using Okta.Devices.SDK.WebClient.Payloads.Authentication;

namespace Okta.Devices.SDK.Bindings
{
    /// <summary>
    /// This class is an intermediate class and is not meant to be used outside the SDK.
    /// Contains object contexts and validation results of the caller of an SDK binding.
    /// </summary>
    public class LoopbackValidationResultAndCallerContext
    {
        /// <summary>
        /// Creates an instance of <see cref="LoopbackValidationResultAndCallerContext"/>.
        /// </summary>
        /// <param name="loopbackValidationResult">The <see cref="LoopbackRequestValidationResult"/>.</param>
        /// <param name="binaryPath">The <see cref="BinaryPath"/>.</param>
        /// <param name="binaryName">The <see cref="BinaryName"/>.</param>
        /// <param name="validationStatus">The <see cref="BinarySignatureValidationResult"/>.</param>
        /// <param name="validationStatusCode">The <see cref="ValidationStatusCode"/>.</param>
        /// <param name="appVersion">The <see cref="AppVersion"/>.</param>
        /// <param name="certSubject">The <see cref="SignerCertificateSubject"/>.</param>
        /// <param name="sha256CertPubKey">The <see cref="SignerPublicKeyHashSha256"/>.</param>
        public LoopbackValidationResultAndCallerContext(
            LoopbackRequestValidationResult loopbackValidationResult,
            string binaryPath = null,
            string binaryName = null,
            BinarySignatureValidationResult validationStatus = BinarySignatureValidationResult.Unknown,
            int validationStatusCode = -1,
            string appVersion = null,
            string certSubject = null,
            string sha256CertPubKey = null)
        {
            this.LoopbackValidationResult = loopbackValidationResult;
            this.BinaryPath = binaryPath;
            this.BinaryName = binaryName;
            this.ValidationStatus = validationStatus;
            // Defaults to -1 when no platform status code is available.
            this.ValidationStatusCode = validationStatusCode;
            this.AppVersion = appVersion;
            this.SignerCertificateSubject = certSubject;
            this.SignerPublicKeyHashSha256 = sha256CertPubKey;
        }

        /// <summary>
        /// Gets the result of the loopback validation.
        /// </summary>
        public LoopbackRequestValidationResult LoopbackValidationResult { get; }

        /// <summary>
        /// Gets the absolute path of the binary.
        /// </summary>
        public string BinaryPath { get; }

        /// <summary>
        /// Gets the name of the binary.
        /// </summary>
        public string BinaryName { get; }

        /// <summary>
        /// Gets the validation status against Os trust store. <see cref="BinarySignatureValidationResult"/>.
        /// </summary>
        public BinarySignatureValidationResult ValidationStatus { get; }

        /// <summary>
        /// Gets the actual reason for the observed <see cref="ValidationStatus"/>.
        /// Makes sense only under Windows, for other OS this value is -1.
        /// </summary>
        public int ValidationStatusCode { get; }

        /// <summary>
        /// Gets the app version.
        /// </summary>
        public string AppVersion { get; }

        /// <summary>
        /// Gets the signer certificate subject.
        /// </summary>
        public string SignerCertificateSubject { get; }

        /// <summary>
        /// Gets the SHA of the public key of the signer certificate.
        /// </summary>
        public string SignerPublicKeyHashSha256 { get; }
    }
}
