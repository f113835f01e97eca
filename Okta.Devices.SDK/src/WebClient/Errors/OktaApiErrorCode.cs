/*
 * Gives names to numeric API error codes; each value is set explicitly so that casts between this
 * enum and those integers stay fixed.
 */
namespace Okta.Devices.SDK.WebClient.Errors
{
    public enum OktaApiErrorCode
    {
        /// <summary>
        /// Unknown is -1 so it stays apart from None, which as 0 is the default of an unassigned
        /// field of this enum.
        /// </summary>
        Unknown = -1,

        None = 0,

        InvalidToken = 11,

        DeviceDeactivated = 152,

        DeviceDeleted = 153,

        EnrollmentReset = 154,

        UserNotActive = 155,

        UserDeleted = 156,

        AuthenticatorAlreadyExists = 157,

        UserVerificationRequired = 158,

        FipsComplianceRequired = 159,

        OriginMismatchDetected = 212,
    }
}
