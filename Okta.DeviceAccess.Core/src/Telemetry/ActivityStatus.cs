/*
 * Activity states. Unknown is zero, the default, and the other values are in progress and the
 * final outcomes.
 */
namespace Okta.DeviceAccess.Core.Telemetry
{
    public enum ActivityStatus
    {
        Unknown,
        InProgress,
        Succeeded,
        Failed,
        Cancelled
    }
}
