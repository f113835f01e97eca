namespace Okta.Devices.SDK.Telemetry.Internal
{
    /// <summary>
    /// A default telemetry tracker. To be re-written for each product implementation
    /// </summary>
    internal class DefaultTelemetryTracker : ITelemetryTracker
    {
        /// <inheritdoc />
        public void TrackEvent(ITelemetryEventData telemetryEvent)
        {
        }

        /// <inheritdoc />
        public void TrackOperation(ITelemetryOperationData telemetryOperation)
        {
        }

        /// <inheritdoc />
        public void TrackError(ITelemetryErrorReport telemetryErrorReport)
        {
        }

        /// <inheritdoc />
        public void TrackScenario(ITelemetryOperationData telemetryOperation)
        {
        }
    }
}
