using System;
using System.Collections.Generic;

namespace Okta.Devices.SDK.Telemetry.Internal
{
    /// <summary>
    /// Telemetry data for an operation
    /// </summary>
    internal class TelemetryOperationData : TelemetryEventData, ITelemetryOperationData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TelemetryOperationData"/> class.
        /// </summary>
        /// <param name="name">The user friendly name of the operation</param>
        /// <param name="path">The operation path</param>
        /// <param name="duration">The time duration of the operation event</param>
        /// <param name="status">The status of the operation</param>
        /// <param name="eventData">The safe, scrubbed data bag of telemetry data</param>
        public TelemetryOperationData(string name, string path, TimeSpan duration, TelemetryEventStatus status, IEnumerable<(string Name, object Value)> eventData)
            : base(name, path, eventData)
        {
            // Duration is the stopwatch time at conversion. It is zero when the operation has no
            // timer.
            this.Duration = duration;
            this.Status = status;
        }

        /// <inheritdoc />
        public TimeSpan Duration { get; }

        /// <inheritdoc />
        public TelemetryEventStatus Status { get; }
    }
}
