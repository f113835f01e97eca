/*
 * Kinds of event recorded within an activity; Unknown is the zero default.
 */
namespace Okta.DeviceAccess.Core.Telemetry
{
    public enum ActivityInnerEvent
    {
        Unknown,
        FailedAttempts
    }
}
