/*
 * Just-in-time enrollment policy; Default is 0, and Disabled is 3.
 */
namespace Okta.Devices.SDK.Authenticator
{
    public enum JustInTimeEnrollmentType
    {
        Default,
        Enabled,
        SilentEnrollmentDisabled,
        Disabled,
    }
}
