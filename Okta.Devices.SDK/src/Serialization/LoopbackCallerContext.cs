using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.WebClient.Payloads.Authentication;
using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    /// Details about the binary that called the loopback endpoint, serialized as "callerContext".
    /// </summary>
    [DataContract(Name = "callerContext")]
    public class LoopbackCallerContext
    {
        /// <summary>
        /// All members are read-only after construction; the appVersion argument becomes
        /// BinaryVersion, written as "applicationVersion".
        /// </summary>
        public LoopbackCallerContext(string binaryPath, string binaryIdentifier, BinarySignatureValidationResult validationStatus,
            LoopbackCallerSignerContext signerContext, string appVersion) 
        {
            BinaryPath = binaryPath;
            BinaryIdentifier = binaryIdentifier;
            ValidationStatus = validationStatus;
            SignerContext = signerContext;
            BinaryVersion = appVersion;
        }

        /// <summary>
        ///     The full file path of the binary which sent the request to Okta Verify.
        /// </summary>
        [DataMember(Name = "binaryPath", EmitDefaultValue = false)]
        public string BinaryPath { get; private set; }

        /// <summary>
        ///     Identifier for binary which sent the request to Okta Verify.
        /// </summary>
        [DataMember(Name = "binaryIdentifier", EmitDefaultValue = false)]
        public string BinaryIdentifier { get; private set; }

        /// <summary>
        ///     Binary version of the calling binary which sent the request to Okta Verify.
        /// </summary>
        [DataMember(Name = "applicationVersion", EmitDefaultValue = false)]
        public string BinaryVersion { get; private set; }

        /// <summary>
        ///     Signature validation result of the calling binary which sent the request to Okta Verify.
        /// </summary>
        public BinarySignatureValidationResult ValidationStatus { get; private set; }

        /// <summary>
        /// The validation enum is sent as its JSON string form under "validationStatus".
        /// </summary>
        [DataMember(Name = "validationStatus", EmitDefaultValue = false)]
        internal string ValidationStatusString
        {
            get => ValidationStatus.JsonSerialize();
            set => ValidationStatus = value.JsonDeserialize<BinarySignatureValidationResult>();
        }

        /// <summary>
        ///     Gets caller signer context that was sent by sender
        /// </summary>
        [DataMember(Name = "signerContext", EmitDefaultValue = false)]
        public LoopbackCallerSignerContext SignerContext { get; private set; }
    }
}
