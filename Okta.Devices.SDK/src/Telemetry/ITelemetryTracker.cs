namespace Okta.Devices.SDK.Telemetry
{
    /// <summary>
    /// Telemetry tracker receiving events, operations, scenarios and errors.
    /// </summary>
    public interface ITelemetryTracker
    {
        /// <summary>
        /// Track an event.
        /// </summary>
        /// <param name="telemetryEvent">Event data</param>
        void TrackEvent(ITelemetryEventData telemetryEvent);

        /// <summary>
        /// Track an operation.
        /// </summary>
        /// <param name="telemetryOperation">Operation data</param>
        void TrackOperation(ITelemetryOperationData telemetryOperation);

        /// <summary>
        /// Track a scenario.
        /// </summary>
        /// <param name="telemetryOperation">Scenario data</param>
        void TrackScenario(ITelemetryOperationData telemetryOperation);

        /// <summary>
        /// Track an error.
        /// </summary>
        /// <param name="telemetryErrorReport">Error report</param>
        void TrackError(ITelemetryErrorReport telemetryErrorReport);
    }
}
