namespace Okta.Devices.SDK.Credentials.Internal
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Okta.Devices.SDK.Exceptions;
    using Okta.Devices.SDK.Extensions;
    using Okta.Devices.SDK.Telemetry;
    using static Okta.Devices.SDK.Extensions.CredentialExtensions;
    using static Okta.Devices.SDK.Extensions.TelemetryExtensions;
    using static Okta.Devices.SDK.Extensions.Error.ErrorExtensions;

    /// <summary>
    /// The base class for user interactions for credential operations.
    /// </summary>
    internal abstract class CredentialOperationInteraction : CredentialManagerInteraction
    {
        private readonly ICredentialEventHandler eventHandler;

        private readonly ITrackedOperation operationTracker;

        private readonly CredentialEventPayload eventPayload;

        /// <summary>
        /// False until KeyInteraction finishes fully; any SetFailure clears it again.
        /// </summary>
        private bool isSuccess;

        private bool disposed;

        private PlatformErrorCode errorCode;

        /// <summary>
        /// Gets a value indicating whether this operation requires any user interaction.
        /// </summary>
        protected abstract bool HasUserInteraction { get; }

        /// <summary>
        /// Gets a value indicating whether operation is using PIN fallback.
        /// </summary>
        protected abstract bool IsPinFallback { get; }

        /// <summary>
        /// Gets the credential event currently realted being updated.
        /// </summary>
        protected abstract CredentialEventType CredentialEvent { get; }

        /// <summary>
        /// Gets the credential usage context.
        /// </summary>
        protected abstract CredentialUsageContext UsageContext { get; set; }

        /// <summary>
        /// Gets the credential from the credential manager.
        /// </summary>
        /// <param name="credentialManager">The credential manager.</param>
        /// <returns>The credential.</returns>
        protected abstract IDeviceCredential GetCredential(ICredentialManager credentialManager);

        /// <summary>
        /// Initializes a new instance of the <see cref="CredentialOperationInteraction"/> class.
        /// </summary>
        /// <param name="eventHandler">The event handler from the developer.</param>
        /// <param name="domainContext">The context passed by developer.</param>
        /// <param name="correlationId">The correlationId passed by the developer.</param>
        /// <param name="operationKey">The telemetry operation key.</param>
        protected CredentialOperationInteraction(ICredentialEventHandler eventHandler, string domainContext, string correlationId, TelemetryOperationKey operationKey)
        {
            // May be null; every use goes through null-conditional access, except the user
            // interaction call, which the guard in KeyInteraction protects.
            this.eventHandler = eventHandler;
            this.eventPayload = new CredentialEventPayload(domainContext, correlationId, PlatformErrorCode.None);

            // Created here, but started only when KeyInteraction begins, so the timing leaves out
            // construction.
            this.operationTracker = OktaAuthenticator.Telemetry.StartTimedOperation(operationKey, false);
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="CredentialOperationInteraction"/> class.
        /// </summary>
        ~CredentialOperationInteraction()
        {
            // The finalizer passes false, so only the credential is disposed; no telemetry status
            // or final event is sent.
            this.Dispose(false);
        }

        /// <summary>
        /// Gets the credential being used. This is only populated after <see cref="KeyInteraction(IAuthenticatorSandbox, ICredentialManager)"/> is executed.
        /// </summary>
        public IDeviceCredential Credential { get; protected set; }

        /// <summary>
        /// Gets the credential.
        /// </summary>
        /// <param name="sandbox">The sandbox.</param>
        /// <param name="credentialManager">The credential manager.</param>
        /// <returns><c>true</c> if the credential was obtained; <c>false</c> otherwise.</returns>
        /// <exception cref="OktaCredentialException">Thrown when user interactions are required but <see cref="ICredentialEventHandler.OnUserInteractionRequested" /> is missing.</exception>
        public async Task<bool> KeyInteraction(IAuthenticatorSandbox sandbox, ICredentialManager credentialManager)
        {
            // Started before the callback check, so even a missing callback leaves the timer
            // running until dispose.
            this.operationTracker.Start();

            // This throw happens before the try, so no SetFailure is recorded for it here.
            if (this.HasUserInteraction && this.eventHandler?.OnUserInteractionRequested == null)
            {
                throw new OktaCredentialException("Cannot use user presence key without OnUserInteractionRequested callback being configured.");
            }

            try
            {
                // Default to proof of possession for call to the event handler.
                var credentialType = VerificationCredentialType.ProofOfPossession;

                if (this.HasUserInteraction)
                {
                    credentialType = VerificationCredentialType.UserPresence;

                    if (this.IsPinFallback)
                    {
                        // PIN fallback refines user presence and applies only when user
                        // interaction is required.
                        credentialType = VerificationCredentialType.UserVerificationBioOrPin;
                    }
                }

                this.eventPayload.CredentialType = credentialType;
                // The first update goes out before prompting, so the app learns the credential
                // type ahead of its own user interaction callback.
                this.SendCredentialEventUpdate();

                if (this.HasUserInteraction)
                {
                    // Dispose of PIN fallback if there is one. It will be recreated below if there was a user interaction.
                    this.UsageContext.UserVerificationPin?.Dispose();

                    // The returned context replaces the options' context, which later reads of the
                    // PIN or application interaction depend on.
                    this.UsageContext = await this.eventHandler.OnUserInteractionRequested(this.CredentialEvent, this.eventPayload).ConfigureAwait(false);

                    // A non-None code from the app, such as a cancellation, ends the operation
                    // without loading the key and without throwing.
                    if (this.UsageContext.ErrorCode != PlatformErrorCode.None)
                    {
                        this.SetFailure(this.UsageContext.ErrorCode);

                        return false;
                    }
                }

                // The sandbox is chosen only after user interaction and just before the key is
                // loaded or created.
                this.InitializeSandbox(sandbox);
                this.Credential = this.GetCredential(credentialManager);

                if (this.Credential == null)
                {
                    this.SetFailure(PlatformErrorCode.KeyNotFound);
                    return false;
                }

                this.eventPayload.CredentialId = this.Credential.Id;

                // Only reached with a non-null credential.
                this.Credential.TrackKeyDetailsForTelemetry();

                this.isSuccess = true;
                return true;
            }
            catch (Exception e) when (!e.IsCritical())
            {
                this.SetFailure(e);
                throw;
            }
        }

        /// <summary>
        /// Sets the failure.
        /// </summary>
        /// <param name="exception">The exception.</param>
        public void SetFailure(Exception exception)
        {
            this.SetFailure(exception.GetPlatformErrorCode(), exception, exception.HResult);
        }

        /// <summary>
        /// Sets the failure.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        public void SetFailure(PlatformErrorCode errorCode)
        {
            // Code-only failures have no exception, so a fixed HRESULT is used for the telemetry
            // data and the reported message.
            this.SetFailure(errorCode, null, unchecked((int)0x80000008));
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Disposes the PIN, if any, carried by the usage context after the operation
                    // completes.
                    this.UsageContext.UserVerificationPin?.Dispose();

                    this.operationTracker.SetStatus(TelemetryExtensions.GetTelemetryStatus(this.errorCode, this.isSuccess));
                    this.operationTracker.Dispose();

                    // This final update always carries IsFinal and the last recorded error code,
                    // None on success.
                    this.eventPayload.IsFinal = true;
                    this.eventPayload.ErrorCode = this.errorCode;
                    this.SendCredentialEventUpdate();
                }

                // Runs on both dispose paths, so the credential is released even when only the
                // finalizer runs.
                this.Credential?.Dispose();
                this.disposed = true;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Uses the UI thread for user interaction.
        /// </summary>
        /// <param name="action">The action.</param>
        protected void UseUIThreadForUserInteraction(Action action)
        {
            if (action == null)
            {
                return;
            }

            if (!this.HasUserInteraction)
            {
                action.Invoke();
                return;
            }

            // Without an application interaction the action runs on the calling thread and a
            // warning is logged.
            if (this.UsageContext.ApplicationInteraction == null)
            {
                OktaAuthenticator.Logger.WriteWarningEx("Application interaction not set, running on current thread.");
                action.Invoke();
                return;
            }

            // Runs without cancellation; this call determines when the action has run.
            this.UsageContext.ApplicationInteraction.InvokeOnUIThread(action, CancellationToken.None);
        }

        /// <summary>
        /// Sends the event update.
        /// </summary>
        private void SendCredentialEventUpdate()
        {
            this.eventHandler?.OnCredentialEventUpdate?.Invoke(this.CredentialEvent, this.eventPayload);
        }

        /// <summary>
        /// Sets the failure.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        /// <param name="exception">The exception.</param>
        /// <param name="hResult">The HRESULT of the failure.</param>
        private void SetFailure(PlatformErrorCode errorCode, Exception exception, int hResult)
        {
            this.isSuccess = false;
            this.errorCode = errorCode;

            OktaAuthenticator.Telemetry.AddScenarioData(TelemetryDataKey.PlatformErrorCode, $"{errorCode} {hResult}");

            // Expected outcomes such as a missing key, a user cancel or a temporarily unavailable
            // key go only into scenario data, not the error report.
            if (errorCode != PlatformErrorCode.KeyNotFound &&
                errorCode != PlatformErrorCode.UserCancelled &&
                errorCode != PlatformErrorCode.KeyTemporarilyNotAvailable)
            {
                OktaAuthenticator.Telemetry.ReportError(
                    $"Credential error for {this.CredentialEvent}|{this.HasUserInteraction} with {errorCode} [0x{hResult:X8}]", exception);
            }
        }
    }
}
