using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    /// User consent types.
    /// </summary>
    [DataContract(Name= "userConsent")]
    public enum UserConsentType
    {
        /// <summary>
        /// No Consent.
        /// </summary>
        [EnumMember(Value = JsonPropertyNames.EnumValueNone)]
        None = 0,

        /// <summary>
        /// Approved consent claim type.
        /// </summary>
        [EnumMember(Value = JsonPropertyNames.EnumUserConsentApprovedConsent)]
        ApprovedConsentPrompt,

        /// <summary>
        /// Approved User Verification
        /// </summary>
        [EnumMember(Value = JsonPropertyNames.EnumUserConsentApprovedUserVerification)]
        ApprovedUserVerification,
        
        /// <summary>
        /// Cancelled User verification
        /// </summary>
        [EnumMember(Value = JsonPropertyNames.EnumUserConsentCancelledUserVerification)]
        CancelledUserVerification,
        
        /// <summary>
        /// Denied Consent, 
        /// </summary>
        [EnumMember(Value = JsonPropertyNames.EnumUserConsentDeniedConsent)]
        DeniedConsentPrompt,

        /// <summary>
        /// User verification temporarily unavailable.
        /// </summary>
        [EnumMember(Value = JsonPropertyNames.EnumUserConsentUserVerificationTemporarilyUnavailable)]
        UVTempUnavailable,

        /// <summary>
        /// User verification is permanetnly unavailable.
        /// </summary>
        [EnumMember(Value = JsonPropertyNames.EnumUserConsentUserVerificationPermantentlyUnavailable)]
        UVPermanentUnavailable,

        /// <summary>
        /// User left before mediation complete
        /// </summary>
        [EnumMember(Value = JsonPropertyNames.EnumUserConsentUserAbandoned)]
        UserMediationAbandoned
    }
}
