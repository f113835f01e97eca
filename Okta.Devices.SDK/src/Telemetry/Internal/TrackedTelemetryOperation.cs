using System;

namespace Okta.Devices.SDK.Telemetry.Internal
{
    /// <summary>
    /// This class implements the IDisposableObject
    /// equiv using IDisposable because we want to track telemetry operations
    /// on Operation.End() in and we don't want to
    /// be holding the lock through our "IDisposable.Dispose"
    /// calls to save telemetry to a file. Otherwise,
    /// so long as the operation isn't finished we want
    /// to share the lock to maintain thread safety.
    /// </summary>
    internal sealed class TrackedTelemetryOperation : ITrackedOperation, IDisposable
    {
        /// <summary>
        /// The wrapper never owns the operation's lifetime. Reporting is handed to endOperation
        /// when the wrapper is disposed.
        /// </summary>
        private readonly TelemetryOperation operation;
        private readonly Action<TelemetryOperation, TelemetryEventStatus> endOperation;
        /// <summary>
        /// Guards against a second Dispose reporting the same operation twice.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="TrackedTelemetryOperation"/> class.
        /// </summary>
        /// <param name="operation">the DTO operation we're wrapping</param>
        /// <param name="endOperation">We need to let our wrapper know when it's done</param>
        public TrackedTelemetryOperation(TelemetryOperation operation, Action<TelemetryOperation, TelemetryEventStatus> endOperation)
        {
            this.operation = operation;
            this.endOperation = endOperation;
        }

        /// <summary>
        /// Gets the status of the operation
        /// </summary>
        public TelemetryEventStatus Status { get; private set; }

        /// <inheritdoc/>
        public bool IsTracking => !this.operation.IsFinished && !this.operation.IsDiscarded;

        /// <summary>
        /// Dispose the operation
        /// </summary>
        // Note this is NOT protected void Dispose(bool disposing) as we will never want to dispose of anything
        // mid operation.
        public void Dispose()
        {
            if (this.disposed)
            {
                return;
            }

            this.disposed = true;
            // Reports with whatever status was last set. If SetStatus was never called, the enum
            // default is used. This runs whether or not End was called first.
            this.endOperation.Invoke(this.operation, this.Status);
        }

        /// <summary>
        /// Completes an operation
        /// </summary>
        /// <returns>true if the operation is completed, false otherwise</returns>
        public bool End()
        {
            return this.operation.End();
        }

        /// <summary>
        /// Pause the current running operation
        /// </summary>
        /// <returns>true if the operation paused, false otherwise</returns>
        public bool Pause()
        {
            return this.operation.Pause();
        }

        /// <summary>
        /// Starts the operation
        /// </summary>
        /// <returns>true if the operation started, false otherwise</returns>
        public bool Start()
        {
            return this.operation.Start();
        }

        /// <summary>
        /// Discard the current operation
        /// </summary>
        /// <returns>true if the operation was discard, false otherwise</returns>
        public bool Discard()
        {
            return this.operation.TryDiscard();
        }

        /// <summary>
        /// Promote an operation to a scenario
        /// </summary>
        /// <param name="scenarioName">The new name of the scenario</param>
        /// <returns>true if the promotion succeeds, false otherwise</returns>
        public bool UpgradeToScenario(string scenarioName)
        {
            // Only timed operations can be upgraded. Other operation types return false without
            // being changed.
            return this.operation is TelemetryOperationWithTimer withTimer && withTimer.UpgradeToScenario(scenarioName);
        }

        /// <inheritdoc />
        public void SetStatus(TelemetryEventStatus status)
        {
            this.Status = status;
        }
    }
}
