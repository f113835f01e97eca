/*
 * Telemetry event that also carries an exception for error reports; the message is passed to the
 * base as the event name.
 */
using System;
using System.Collections.Generic;

namespace Okta.Devices.SDK.Telemetry.Internal
{
    internal class TelemetryErrorData : TelemetryEventData, ITelemetryErrorReport
    {
        public TelemetryErrorData(string message, string path, Exception ex, IEnumerable<(string Name, object Value)> eventData)
            : base(message, path, eventData)
        {
            this.Exception = ex;
        }

        public Exception Exception { get; }
    }
}
