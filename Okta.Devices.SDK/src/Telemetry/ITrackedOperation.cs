using System;

namespace Okta.Devices.SDK.Telemetry
{
    /// <summary>
    /// Operation or scenario being tracked.
    /// </summary>
    public interface ITrackedOperation : IDisposable
    {
        /// <summary>
        /// Gets the operation status.
        /// </summary>
        TelemetryEventStatus Status { get; }

        /// <summary>
        /// Gets a value indicating whether the operation is being tracked.
        /// </summary>
        bool IsTracking { get; }

        /// <summary>
        /// Start the operation.
        /// </summary>
        /// <returns>True if started, false otherwise.</returns>
        bool Start();

        /// <summary>
        /// Pause the operation.
        /// </summary>
        /// <returns>True if paused, false otherwise.</returns>
        bool Pause();

        /// <summary>
        /// End the operation.
        /// </summary>
        /// <returns>True if ended, false otherwise.</returns>
        bool End();

        /// <summary>
        /// Discard the operation.
        /// </summary>
        /// <returns>True if discarded, false otherwise.</returns>
        bool Discard();

        /// <summary>
        /// Upgrade the operation to a scenario.
        /// </summary>
        /// <param name="scenarioName">Scenario name</param>
        /// <returns>True if upgraded, false otherwise.</returns>
        bool UpgradeToScenario(string scenarioName);

        /// <summary>
        /// Set the operation status.
        /// </summary>
        /// <param name="status">Operation status</param>
        void SetStatus(TelemetryEventStatus status);
    }
}
