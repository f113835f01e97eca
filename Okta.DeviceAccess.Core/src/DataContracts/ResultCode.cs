/*
 * Operation outcome codes. Unknown is zero, the default, and the last entries cover YubiKey
 * enrollment cases.
 */
namespace Okta.DeviceAccess.Core.DataContracts
{
    public enum ResultCode
    {
        Unknown,
        Success,
        Exception,
        UserError,
        ResourceNotFound,
        Failed,
        FailedToSaveFactor,
        FactorVerificationFailed,
        InvalidRequest,
        NoYubiKeyFoundForEnrollment,
        MoreThanOneYubiKeyFound,
        AwaitingActivation,
        YubiKeyPasswordProtected
    }
}
