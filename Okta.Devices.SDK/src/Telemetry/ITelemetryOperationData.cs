using System;

namespace Okta.Devices.SDK.Telemetry
{
    /// <summary>
    /// Telemetry operation data.
    /// </summary>
    public interface ITelemetryOperationData : ITelemetryEventData
    {
        /// <summary>
        /// Gets the operation duration.
        /// </summary>
        TimeSpan Duration { get; }

        /// <summary>
        /// Gets the operation status.
        /// </summary>
        TelemetryEventStatus Status { get; }
    }
}
