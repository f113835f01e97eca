/*
 * Kinds of tracked activity, enrollment or authentication; Unknown is the zero default.
 */
namespace Okta.DeviceAccess.Core.Telemetry
{
    public enum ActivityType
    {
        Unknown,
        Enrollment,
        Authentication
    }
}
