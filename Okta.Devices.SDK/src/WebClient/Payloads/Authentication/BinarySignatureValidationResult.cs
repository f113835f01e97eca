/*
 * Lists the possible outcomes of a binary signature check. The EnumMember attributes set the
 * string that serializers honoring them read and write for each member in place of its C# name.
 */
using System.Runtime.Serialization;

namespace Okta.Devices.SDK.WebClient.Payloads.Authentication
{
    public enum BinarySignatureValidationResult
    {
        /// <summary>
        /// Unknown is 0, the enum's default, so a result that is never assigned reads as Unknown;
        /// unlike every other member, it has no EnumMember string.
        /// </summary>
        Unknown = 0,

        [EnumMember(Value = "SUCCESS")]
        Success = 1,

        [EnumMember(Value = "SIGNATURE_VALIDATION_FAILURE")]
        SignatureValidationFailure = 2,

        [EnumMember(Value = "NO_SIGNATURE")]
        NoSignature = 3,

        [EnumMember(Value = "SIGNER_UNTRUSTED_CHAIN")]
        UntrustedSignerChain = 4,

        [EnumMember(Value = "SIGNER_REVOKED")]
        RevokedSigner = 5,

        [EnumMember(Value = "SIGNER_EXPIRED")]
        ExpiredSigner = 6,

        [EnumMember(Value = "UNKNOWN_VALIDATION_FAILURE")]
        UnknownValidationFailure = 7
    }
}
