using System;

namespace Okta.Devices.SDK.Telemetry
{
    /// <summary>
    /// Telemetry error report.
    /// </summary>
    public interface ITelemetryErrorReport : ITelemetryEventData
    {
        /// <summary>
        /// Gets the reported exception.
        /// </summary>
        Exception Exception { get; }
    }
}
