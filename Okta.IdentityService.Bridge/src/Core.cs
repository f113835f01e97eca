/*
 * Declares three enums with explicit integer values: one for user response kinds, one for
 * challenge modes and one for validation outcomes.
 */
namespace Okta.IdentityService.Bridge
{
    public enum UserResponseType
    {
        /// <summary>
        /// Zero is the default for any enum field, so an unset value reads as Unknown in all three
        /// enums.
        /// </summary>
        Unknown = 0,
        Password = 1,
        PinCode = 2,
        Text = 3,
        OTP = 4,
        External = 5,
        ExternalWithOtp = 6,
    }

    public enum MfaChallengeType
    {
        Unknown = 0,
        Offline = 1,
        Online = 2,
    }

    public enum ChallengeResponseValidationResult
    {

        Unknown = 0,
        Success = 1,
        SuccessNewChallenge = 2,
        Failure = 3,
        Pending = 4,
        Timeout = 5,
        YubiKeyNotFound = 6,
        YubiKeyPasswordProtected = 7,
        Retry = 8,
    }
}
