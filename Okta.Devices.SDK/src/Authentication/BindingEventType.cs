/*
 * Lists the stages a binding request reports, from in progress through success or failure; Unknown
 * is 0, so an unset value reads as Unknown.
 */
namespace Okta.Devices.SDK.Authentication
{
    public enum BindingEventType
    {
        Unknown,
        RequestProcessInProgress,
        RequestProcessSucceeded,
        RequestProcessWithEnrollmentSucceeded,
        RequestProcessFailed,
        RequestProcessWithEnrollmentFailed,
        RequestProcessNotStarted,
    }
}
