/*
 * Base challenge event that times one telemetry operation for a single binding request. The
 * constructor records the receiver's name and binding type and starts a timed operation chosen
 * from that type. A subclass calls Initialize with the challenge text to mark the event ready and
 * upgrade the operation to an authentication scenario. Every SetResult overload ends in the one
 * that stores the result and pushes its status to the operation. Dispose releases the operation
 * once.
 */
using System;

using Microsoft.Extensions.Logging;

using Okta.Devices.SDK.Authentication;
using Okta.Devices.SDK.Exceptions;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Serialization;
using Okta.Devices.SDK.Telemetry;
using Okta.Devices.SDK.WebClient.Payloads.Authentication;

namespace Okta.Devices.SDK.Bindings
{
    /// <summary>
    /// Basic implementation of <see cref="IDeviceChallengeEvent"/>
    /// </summary>
    public abstract class DeviceChallengeEvent : IDeviceChallengeEvent, IDisposable
    {
        /// <summary>
        /// Started in the constructor and shared by SetResult, DiscardEventTracking, PauseTimer,
        /// Initialize and Dispose, each of which tolerates it being null.
        /// </summary>
        private readonly ITrackedOperation trackedOperation;
        private bool disposed = false;

        /// <summary>
        /// Initializes an instance of <see cref="DeviceChallengeEvent"/>
        /// </summary>
        /// <param name="receiver">The receiver binding description</param>
        public DeviceChallengeEvent(IAuthenticatorBindingDescription receiver)
        {
            receiver.EnsureNotNull(nameof(receiver));
            
            this.Receiver = receiver.Name;
            this.BindingType = receiver.Type;
            this.Result = default;

            // GetOperation picks the operation key from the binding type, so loopback and custom
            // URI requests are timed under separate keys.
            this.trackedOperation = OktaAuthenticator.Telemetry.StartTimedOperation(GetOperation(receiver.Type), true);
            OktaAuthenticator.Telemetry.AddOperationData(TelemetryDataKey.BindingType, this.Receiver);
        }

        /// <inheritdoc/>
        public string ChallengeRequest { get; private set; }

        /// <inheritdoc/>
        public string OuterLoginHint { get; protected set; }

        /// <inheritdoc/>
        public bool IsInitialized { get; private set; }

        /// <inheritdoc/>
        public string Receiver { get; }

        /// <inheritdoc/>
        public AuthenticatorBindingType BindingType { get; }

        /// <inheritdoc/>
        public string Origin { get; protected set; }

        /// <inheritdoc/>
        public string BinaryPath { get; protected set; }

        /// <inheritdoc/>
        public string BinaryName { get; protected set; }

        /// <inheritdoc/>
        public BinarySignatureValidationResult ValidationStatus { get; protected set; }

        /// <inheritdoc/>
        public LoopbackCallerSignerContext SignerContext { get; protected set; }

        /// <inheritdoc/>
        public string AppVersion { get; protected set; }

        /// <inheritdoc/>
        public BindingRequestResult Result { get; private set; }

        /// <inheritdoc/>
        public void SetResult(OktaBindingFailureReason failureReason)
        {
            // Wraps the reason in a result and funnels it through the single SetResult that
            // updates telemetry.
            this.SetResult(new BindingRequestResult(failureReason));
        }

        /// <inheritdoc/>
        public void SetResult(OktaBindingFailureReason failureReason, string message)
        {
            this.SetResult(new BindingRequestResult(failureReason, message));
        }

        /// <inheritdoc/>
        public void SetResult(BindingRequestResult result)
        {
            this.Result = result;
            // The failure reason is added to the scenario data only for unsuccessful results,
            // while the operation status below is set in both cases.
            if (!result.IsSuccess)
            {
                OktaAuthenticator.Telemetry.AddScenarioData(TelemetryDataKey.BindingFailureReason, result.FailureReason);
            }

            this.trackedOperation?.SetStatus(result.GetTelemetryEventStatus());
        }
        /// <inheritdoc/>
        public bool DiscardEventTracking()
        {
            // Returns false when there is no tracked operation to discard.
            return this.trackedOperation?.Discard() ?? false;
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeated calls no-ops, and the tracked operation is disposed
            // only on the disposing path.
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.trackedOperation?.Dispose();
                }

                this.disposed = true;
            }
        }

        protected bool Initialize(string challenge, string outerLoginHint)
        {
            // A null or empty challenge leaves the event uninitialized with its challenge and hint
            // unchanged, and returns false.
            if (string.IsNullOrEmpty(challenge))
            {
                return false;
            }

            this.IsInitialized = true;
            this.ChallengeRequest = challenge;
            this.OuterLoginHint = outerLoginHint;

            // A failed upgrade, or a missing operation, only logs a warning, and initialization
            // still reports success.
            if (!(this.trackedOperation?.UpgradeToScenario(TelemetryScenarioKey.Authentication.ToString()) ?? false))
            {
                OktaAuthenticator.Logger.WriteWarningEx(
                    $"Failed to upgrade authentication from {this.Receiver}.");
            }

            return true;
        }

        protected bool PauseTimer()
        {
            // Returns false when there is no tracked operation to pause.
            return this.trackedOperation?.Pause() ?? false;
        }

        private static TelemetryOperationKey GetOperation(AuthenticatorBindingType bindingType)
        {
            // For example, CustomUriScheme maps to CustomUriRequest, and any type other than the
            // two listed falls back to Unknown.
            switch (bindingType)
            {
                case AuthenticatorBindingType.Loopback: return TelemetryOperationKey.LoopbackRequest;
                case AuthenticatorBindingType.CustomUriScheme: return TelemetryOperationKey.CustomUriRequest;
                default: return TelemetryOperationKey.Unknown;
            }
        }
    }
}
