/*
 * Runs one plugin signal collection inside a telemetry-timed operation and turns every outcome
 * into an IPluginSignal result. RunCollection starts the timer, calls the manager, records the
 * integration name, type and any error code, and then disposes the tracker. A missing manager and
 * non-critical exceptions become error results. If Result is read or the object is disposed before
 * a result exists, EnsureResult puts in a Timeout error and marks the operation final. Once final,
 * later errors add only their code and do not change the telemetry status.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Extensions.Error;
using Okta.Devices.SDK.Telemetry;

namespace Okta.Devices.SDK.Signals.Integrations
{
    /// <summary>
    /// Handles plugin integration with timeout, cancellation and error reporting.
    /// </summary>
    internal class SignalCollectionOperation : IDisposable
    {
        /// <summary>
        /// Created unstarted in the constructor; RunCollection starts and disposes it, and Dispose
        /// disposes it as well, with null-conditional calls throughout.
        /// </summary>
        private readonly ITrackedOperation operationTracker;
        private readonly string name;
        private readonly IPluginSignalManager manager;
        private bool isDisposed;
        /// <summary>
        /// Set only by EnsureResult after it writes a Timeout status; SetError then leaves the
        /// status alone, and RunCollection reports Timeout only when this is set and the token is
        /// cancelled.
        /// </summary>
        private bool isFinal;
        private IPluginSignal result;

        /// <summary>
        /// Initializes a new instance of the <see cref="SignalCollectionOperation" /> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="manager">The manager.</param>
        public SignalCollectionOperation(string name, IPluginSignalManager manager)
        {
            // Passing false keeps the timer stopped until RunCollection calls Start, although the
            // operation is already pushed onto the context's current operation stack here.
            this.operationTracker = OktaAuthenticator.Telemetry.StartTimedOperation(TelemetryOperationKey.IntegrationSignalCollection, false);
            // Upper-casing keeps the name the same case in logs, telemetry and error results, so
            // "abc" becomes "ABC".
            this.name = name.ToUpperInvariant();
            this.manager = manager;
        }

        /// <summary>
        /// Gets the result.
        /// </summary>
        /// <value>
        /// The result.
        /// </value>
        public IPluginSignal Result
        {
            get
            {
                // Before RunCollection assigns a result, this returns a synthesized Timeout error
                // instead of null.
                this.EnsureResult();
                return this.result;
            }
        }

        /// <summary>
        /// Runs the collection.
        /// </summary>
        /// <param name="challengeRequest">The challenge request, set when configured.</param>
        /// <param name="token">The token.</param>
        /// <returns>Task when completed.</returns>
        public async Task RunCollection(string challengeRequest, CancellationToken token)
        {
            this.operationTracker?.Start();

            try
            {
                OktaAuthenticator.Telemetry.AddOperationData(
                    TelemetryDataKey.IntegrationName,
                    this.name);

                if (this.manager == null)
                {
                    OktaAuthenticator.Logger.WriteInfoEx($"No plugin signal manager for {this.name} configured on the client.");
                    this.result = this.SetErrorWithResult(IntegrationErrorCodes.IntegrationNotAvailable, TelemetryEventStatus.NotSupported, $"Manifest for {this.name} not found on client.");
                }
                else
                {
                    OktaAuthenticator.Telemetry.AddOperationData(
                        TelemetryDataKey.IntegrationType,
                        this.manager.Configuration.Type);

                    // Replaces any Timeout result that EnsureResult put in while the collection
                    // was still pending.
                    this.result = await this.manager.CollectPluginSignals(token, challengeRequest).ConfigureAwait(false);

                    if (this.result.IsError())
                    {
                        this.SetError((IntegrationErrorCodes)this.result.ErrorCode);
                    }
                    else if (token.IsCancellationRequested && this.isFinal)
                    {
                        // Reached only when the plugin returned no error but the result was
                        // already made final as a timeout and the token was cancelled.
                        this.SetError(IntegrationErrorCodes.Timeout, TelemetryEventStatus.ClientTimeout);
                    }
                    else
                    {
                        this.operationTracker?.SetStatus(TelemetryEventStatus.Success);
                    }
                }
            }
            catch (Exception e) when (!e.IsCritical())
            {
                // The error code comes from the exception, but the status is always ClientError,
                // whatever the code maps to.
                IntegrationErrorCodes code = e.GetIntegrationErrorCode();
                var exceptionName = e.GetType().Name;
                var message = $"Integration {this.name} failed with {exceptionName} {code}.";
                OktaAuthenticator.Logger.WriteErrorEx($"Integration {this.name} failed with an exception {exceptionName} {code}: {e.Message}");
                OktaAuthenticator.Telemetry.ReportError(message, e);

                this.result = this.SetErrorWithResult(code, TelemetryEventStatus.ClientError, message);
            }

            // Disposing ends the tracked operation, which is when the context reports it to the
            // tracker.
            this.operationTracker?.Dispose();
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.isDisposed)
            {
                if (disposing)
                {
                    // A collection still without a result at disposal is recorded as a timeout and
                    // logged with "Disposing: True".
                    this.EnsureResult(true);
                    this.operationTracker?.Dispose();
                }

                this.isDisposed = true;
            }
        }

        private static TelemetryEventStatus MapFromIntegrationError(IntegrationErrorCodes code)
        {
            // For example, Timeout maps to ClientTimeout, while any code not listed, such as one
            // cast from a plugin's ErrorCode, maps to UnknownError.
            return code switch
                {
                    IntegrationErrorCodes.IntegrationNotAvailable => TelemetryEventStatus.NotSupported,
                    IntegrationErrorCodes.ExpectedPluginSignalExceptionCode => TelemetryEventStatus.NotSupported,
                    IntegrationErrorCodes.Timeout => TelemetryEventStatus.ClientTimeout,
                    _ => TelemetryEventStatus.UnknownError,
                };
        }

        private void SetError(IntegrationErrorCodes error)
        {
            this.SetError(error, MapFromIntegrationError(error));
        }

        private void SetError(IntegrationErrorCodes error, TelemetryEventStatus status)
        {
            // Nothing is recorded when the tracker is null or not tracking.
            if (this.operationTracker?.IsTracking == true)
            {
                OktaAuthenticator.Telemetry.AddOperationData(TelemetryDataKey.IntegrationErrorCode, error);

                // Keeps the Timeout status written by EnsureResult, so later errors add only their
                // code as operation data.
                if (!this.isFinal)
                {
                    this.operationTracker?.SetStatus(status);
                }
            }
        }

        private void EnsureResult(bool disposing = false)
        {
            if (this.result == null)
            {
                OktaAuthenticator.Logger.WriteWarningEx($"Plugin signal collection for {this.name} timed out. Disposing: {disposing}");
                // This runs before isFinal is set, so the Timeout status is written once and then
                // left unchanged.
                this.result = this.SetErrorWithResult(IntegrationErrorCodes.Timeout, TelemetryEventStatus.ClientTimeout, "Signal collection timeout.");
                this.isFinal = true;
            }
        }

        private IPluginSignal SetErrorWithResult(IntegrationErrorCodes error, TelemetryEventStatus status, string errorMessage)
        {
            this.SetError(error, status);

            // The enum is cast to int so the error result carries the same numeric code that was
            // added to telemetry.
            return PluginSignal.CreateError(this.name, (int)error, errorMessage);
        }
    }
}
