using System;

namespace Okta.DeviceAccess.Core.Telemetry
{
    public static class AnalyticsManagerExtensions
    {
        /// <summary>
        /// Tracks an error with whether the user saw it and how severe it is, as properties of the
        /// error.
        /// </summary>
        public static void TrackError(this IAnalyticsManager analyticsManager, Exception exception, bool isUserFacing, int severity)
        {
            analyticsManager.TrackError(exception, true, 1, false, ("IsUserFacing", isUserFacing.ToString()), ("Severity", severity.ToString()));
        }
    }
}
