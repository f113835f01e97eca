/*
 * Processes one device challenge binding request from start to finish. It validates the signed
 * challenge token, fetching the full challenge first when only a partial one arrived. It then
 * picks an existing account enrollment or asks the host to enroll one, chooses a key credential
 * and consent value, and signs a device context token that it posts to the challenge's
 * verification URL, with at most one fallback attempt. Run calls Initialize,
 * SelectOrRequestEnrollment, AddEnrollmentTelemetryData and RespondToServer in that order, and
 * each later step reads fields the earlier ones set. Any step that stops the flow records a
 * failure through SetFailure, which keeps only the first one. The host is told the final outcome
 * only when Dispose runs FinishRequest, so the task must be disposed after Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Okta.Devices.SDK.Bindings;
using Okta.Devices.SDK.Credentials;
using Okta.Devices.SDK.Exceptions;
using Okta.Devices.SDK.Identity;
using Okta.Devices.SDK.Authenticator;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Serialization;
using Okta.Devices.SDK.Telemetry;
using Okta.Devices.SDK.WebClient;

namespace Okta.Devices.SDK.Authentication
{
    /// <summary>
    /// Holds per-request mutable state, so one instance serves a single Run followed by Dispose.
    /// </summary>
    internal class BindingRequestTask : IBindingRequestTask, IDisposable
    {
        private readonly IDeviceContextManager deviceContextManager;
        private readonly IOktaWebClient webClient;
        private readonly IJsonWebTokenValidatorFactory<DeviceChallengeTokenBaseRequestPayload> challengeValidatorFactory;
        private readonly IDeviceChallengeEvent challengeEvent;
        /// <summary>
        /// Evaluated once, on first read, by calling the handler's OnCheckCanEnroll; it needs
        /// eventHandler, so it may be read only after Initialize has stored the handler.
        /// </summary>
        private readonly Lazy<JustInTimeEnrollmentType> justInTimeEnrollmentConfiguration;

        /// <summary>
        /// Built from the decoded challenge in Initialize and modified later, since consent values
        /// are written into it by UpdateSelectedCredentialAndConsent.
        /// </summary>
        private IBindingEvent bindingEvent;
        private IBindingEventHandler eventHandler;
        /// <summary>
        /// Passed to every host callback. It is replaced with a fuller version as data becomes
        /// available: first the partial challenge, then the decoded event, then the event plus the
        /// chosen enrollment.
        /// </summary>
        private BindingEventPayload eventPayload;

        /// <summary>
        /// Event sent by FinishRequest once sign-in was signalled. It starts as a plain failure,
        /// becomes the enrollment-failure variant after a just-in-time enrollment, and is replaced
        /// by a success value in SetSuccess.
        /// </summary>
        private BindingEventType resultEvent;
        private IDeviceEnrollment selectedEnrollment;
        /// <summary>
        /// Set when the request needs user interaction; makes a proof-of-possession credential ask
        /// the host for consent.
        /// </summary>
        private bool requireUserConsentForSilentAuth;
        private IAuthenticatorVerificationMethod authMethod;
        private VerificationCredentialType selectedCredentialType;
        /// <summary>
        /// True when a fallback attempt may still succeed; a fallback send is treated as success
        /// only while this is set.
        /// </summary>
        private bool potentialRetrySuccess;
        /// <summary>
        /// Becomes true once RequestProcessInProgress has been sent, which switches FinishRequest
        /// from the not-started event to resultEvent.
        /// </summary>
        private bool signInSignalled;
        private bool disposed;

        public BindingRequestTask(
            IDeviceContextManager deviceContextManager,
            IOktaWebClient webClient,
            IJsonWebTokenValidatorFactory<DeviceChallengeTokenBaseRequestPayload> challengeValidatorFactory,
            IDeviceChallengeEvent challengeEvent)
        {
            // Only the validator factory is checked here; the other dependencies are stored as
            // given.
            _ = challengeValidatorFactory.EnsureNotNull(nameof(challengeValidatorFactory));

            this.deviceContextManager = deviceContextManager;
            this.webClient = webClient;
            this.challengeValidatorFactory = challengeValidatorFactory;
            // Falls back to JustInTimeEnrollmentType.Default when the handler has no
            // OnCheckCanEnroll callback.
            this.justInTimeEnrollmentConfiguration = new Lazy<JustInTimeEnrollmentType>(() => this.eventHandler.OnCheckCanEnroll?.Invoke() ?? JustInTimeEnrollmentType.Default);
            this.challengeEvent = challengeEvent;
            // Stays the reported outcome unless a later step replaces it, so an early exit reads
            // as a failure.
            this.resultEvent = BindingEventType.RequestProcessFailed;
            this.FailureReason = OktaBindingFailureReason.None;
        }

        public JustInTimeEnrollmentType JustInTimeEnrollmentConfiguration => this.justInTimeEnrollmentConfiguration.Value;

        public bool IsNewEnrollment { get; private set; }

        public OktaBindingFailureReason FailureReason { get; private set; }

        public string FailureMessage { get; private set; }

        public OktaApiError OktaApiError { get; private set; }

        /// <summary>
        /// Driven only by FailureReason, so a step that logs a warning without calling SetFailure
        /// does not count as an error.
        /// </summary>
        public bool HasError => this.FailureReason != OktaBindingFailureReason.None;

        public bool IsSuccess { get; private set; }

        /// <summary>
        /// Each step returns false after recording its own failure, and that ends the run early. No
        /// completion event is sent here; that waits for Dispose.
        /// </summary>
        public async Task Run(IDeviceChallengeEvent challengeEvent, IBindingEventHandler eventHandler)
        {
            try
            {
                if (!await this.Initialize(challengeEvent, eventHandler).ConfigureAwait(false))
                {
                    return;
                }
                if (!await this.SelectOrRequestEnrollment().ConfigureAwait(false))
                {
                    return;
                }
                // Runs only after an enrollment is selected, because it reads the enrollment's
                // ids.
                this.AddEnrollmentTelemetryData();

                if (!await this.RespondToServer().ConfigureAwait(false))
                {
                    return;
                }
            }
            catch (OktaBindingException ex)
            {
                // Exceptions are turned into failure reasons; because SetFailure keeps the first
                // reason, a failure already recorded is not overwritten by the exception.
                this.SetFailure(ex.FailureType, ex.Message);
            }
            catch (OktaWebException ex)
            {
                // The reason is derived from the server error or HTTP status; the API error is
                // kept for the host.
                this.SetFailure(this.GetFailureReasonFromWebException(ex), ex.Message, ex.Error);
            }
            catch (Exception ex) when (!ex.IsCritical())
            {
                this.SetFailure(OktaBindingFailureReason.UnexpectedClientError, ex.Message);
            }
        }

        public void Dispose()
        {
            //// This class has no unmanaged resources and no need to expose finalization.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// FinishRequest runs only on an explicit Dispose, and only once thanks to the disposed
        /// flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.FinishRequest();
                }

                this.disposed = true;
            }
        }

        /// <summary>
        /// The message is always logged as a warning, but only the first failure sets the reported
        /// reason, message and API error. For example, if consent is denied first and sending then
        /// fails with a 403, the reason stays ConsentDenied.
        /// </summary>
        protected void SetFailure(OktaBindingFailureReason newFailureReason, string message, OktaApiError apiError = null)
        {
            OktaAuthenticator.Logger.WriteWarningEx(message);
            if (!this.HasError)
            {
                this.FailureReason = newFailureReason;
                this.FailureMessage = message;
                this.OktaApiError = apiError;
            }
        }

        /// <summary>
        /// Copies the final failure onto the payload before notifying, so the host sees it in the
        /// event. If sign-in was signalled, it sends resultEvent; otherwise it sends
        /// RequestProcessNotStarted, and only when an error exists.
        /// </summary>
        protected void FinishRequest()
        {
            if (this.eventPayload != null)
            {
                this.eventPayload.FailureReason = this.FailureReason;
                this.eventPayload.OktaApiError = this.OktaApiError;
            }

            if (this.bindingEvent != null)
            {
                // Records whatever consent value the last credential selection wrote into the
                // event.
                OktaAuthenticator.Telemetry.AddScenarioData(TelemetryDataKey.UserConsent, this.bindingEvent.UserConsent);
            }

            if (this.signInSignalled)
            {
                this.SendUpdateEvent(this.resultEvent);
                return;
            }

            if (this.HasError)
            {
                this.SendUpdateEvent(BindingEventType.RequestProcessNotStarted);
            }
        }

        /// <summary>
        /// Maps platform key errors to failure reasons; any code not listed becomes
        /// UnexpectedCredentialError.
        /// </summary>
        private static OktaBindingFailureReason GetFailureReasonFromPlatformErrorCode(PlatformErrorCode errorCode)
        {
            switch (errorCode)
            {
                case PlatformErrorCode.SandboxUpdateRequiredError:
                    return OktaBindingFailureReason.SandboxUpdateRequired;
                case PlatformErrorCode.KeyNotFound:
                    return OktaBindingFailureReason.CredentialNotFound;
                case PlatformErrorCode.UserCancelled:
                    return OktaBindingFailureReason.UserVerificationCancelled;
                case PlatformErrorCode.KeyTemporarilyNotAvailable:
                    return OktaBindingFailureReason.UserVerificationCredentialTemporarilyNotAvailable;
                default:
                    return OktaBindingFailureReason.UnexpectedCredentialError;
            }
        }

        /// <summary>
        /// Origin is classified rather than recorded verbatim. An empty origin gives "None", an
        /// origin equal to the org URL (ignoring case) gives "OrgUrl", and anything else gives
        /// "Other".
        /// </summary>
        private static void AddTelemetryData(IBindingEvent bindingEvent)
        {
            var telemetry = OktaAuthenticator.Telemetry;
            telemetry.AddOrganizationData(bindingEvent.OrgId, bindingEvent.OrgUrl);
            // The transaction id doubles as the telemetry correlation id.
            telemetry.EnsureCorrelationId(bindingEvent.TransactionId);
            telemetry.AddOperationData(
                (
                    TelemetryDataKey.BindingOrigin,
                    string.IsNullOrEmpty(bindingEvent.Origin) ? "None" :
                    bindingEvent.Origin.Equals(bindingEvent.OrgUrl, StringComparison.OrdinalIgnoreCase) ? "OrgUrl" :
                    "Other"
                ),
                (TelemetryDataKey.BindingTransactionId, bindingEvent.TransactionId)
            );
        }

        /// <summary>
        /// Groups token validation outcomes. Replay maps to its own reason, time-window errors to
        /// clock skew, signature and key problems to a bad signature, issuer, audience and org
        /// mismatches to an invalid claim, and everything else to an invalid token.
        /// </summary>
        private static OktaBindingFailureReason GetBindingFailureReason(TokenValidationStatus status)
        {
            switch (status)
            {
                case TokenValidationStatus.TokenReplay:
                    return OktaBindingFailureReason.ChallengeRequestTokenReplay;
                case TokenValidationStatus.NotYetValid:
                case TokenValidationStatus.AlreadyExpired:
                    return OktaBindingFailureReason.ClientTimeSkew;
                case TokenValidationStatus.CannotValidate:
                case TokenValidationStatus.UnsupportedSignatureAlgorithm:
                case TokenValidationStatus.UnknownSigningKey:
                case TokenValidationStatus.InvalidSignature:
                    return OktaBindingFailureReason.ChallengeRequestTokenBadSignature;
                case TokenValidationStatus.InvalidOrganization:
                case TokenValidationStatus.InvalidIssuer:
                case TokenValidationStatus.InvalidAudience:
                    return OktaBindingFailureReason.ChallengeRequestInvalidTokenClaim;
                case TokenValidationStatus.Unknown:
                default:
                    return OktaBindingFailureReason.ChallengeRequestInvalidToken;
            }
        }

        /// <summary>
        /// Returns false if there is no handler or the challenge can't be decoded, with the failure
        /// already recorded in both cases.
        /// </summary>
        private async Task<bool> Initialize(IDeviceChallengeEvent challengeEvent, IBindingEventHandler eventHandler)
        {
            // Checked first because later steps and the lazy enrollment setting all call into the
            // handler.
            if (eventHandler == null)
            {
                this.SetFailure(OktaBindingFailureReason.Misconfiguration, "Binding event handler not provided.");
                return false;
            }

            this.eventHandler = eventHandler;

            this.bindingEvent = await this.DecodeChallengeEventAsync(challengeEvent).ConfigureAwait(false);
            if (this.bindingEvent == null)
            {
                return false;
            }

            AddTelemetryData(this.bindingEvent);

            // Replaces any partial-challenge payload set while decoding with one built from the
            // full event.
            this.eventPayload = new BindingEventPayload(this.bindingEvent);
            return true;
        }

        /// <summary>
        /// First looks for an enrollment whose user id equals the request's user id, ignoring case,
        /// and takes the first match. Otherwise it lets the host pick through
        /// OnEnrollmentSelectionNeeded. It returns false when there is no match and the callback is
        /// missing or returns null.
        /// </summary>
        private async Task<bool> SelectEnrollmentFromEnrollments(IEnumerable<IDeviceEnrollment> enrollments)
        {
            if (this.bindingEvent.UserId != null && enrollments != null)
            {
                foreach (var e in enrollments)
                {
                    if (this.bindingEvent.UserId.Equals(e.UserId, StringComparison.OrdinalIgnoreCase))
                    {
                        this.selectedEnrollment = e;
                        return true;
                    }
                }
            }

            if (this.eventHandler.OnEnrollmentSelectionNeeded != null)
            {
                var enrollment = await this.eventHandler.OnEnrollmentSelectionNeeded.Invoke(this.eventPayload).ConfigureAwait(false);
                if (enrollment != null)
                {
                    this.selectedEnrollment = enrollment;
                    return true;
                }
            }
            else
            {
                OktaAuthenticator.Logger.WriteWarningEx("OnEnrollmentSelectionNeeded not configured, cannot use callback to select the account.");
            }

            return false;
        }

        /// <summary>
        /// An enrollment is auto-selected without a callback only when exactly one exists and
        /// either the request names no user (empty login hint and user id) or its user id matches.
        /// For example, one enrollment plus a request carrying only a login hint is not auto-picked
        /// and goes on to the selection callback.
        /// </summary>
        private async Task<bool> SelectOrRequestEnrollment()
        {
            var enrollments = await this.deviceContextManager.GetEnrollmentsForEvent(this.bindingEvent).ConfigureAwait(false);
            // A null enrollment list counts as zero.
            var enrollmentsCount = enrollments?.Count() ?? 0;
            OktaAuthenticator.Logger.WriteInfoEx($"Detected {enrollmentsCount} existing enrollment(s).");

            if (enrollmentsCount == 1)
            {
                var enrollment = enrollments.First();
                if ((string.IsNullOrEmpty(this.bindingEvent.LoginHint) && string.IsNullOrEmpty(this.bindingEvent.UserId)) ||
                    this.bindingEvent.UserId?.Equals(enrollment.UserId, StringComparison.OrdinalIgnoreCase) == true)
                {
                    this.selectedEnrollment = enrollment;
                    return true;
                }
            }

            // Covers a user-id match among several enrollments and host selection, and also a
            // single enrollment that failed the check above.
            if (await this.SelectEnrollmentFromEnrollments(enrollments).ConfigureAwait(false))
            {
                return true;
            }

            // When the server asked for a specific method, no new enrollment is offered and the
            // request fails.
            if (this.bindingEvent.SpecificMethodRequested)
            {
                this.SetFailure(OktaBindingFailureReason.EnrollmentNotFound, $"No enrollment and verification method matching " +
                                                                              $"binding request methodEnrollmentId: {this.bindingEvent.MethodEnrollmentId}, " +
                                                                              $"VerificationMethodType: {this.bindingEvent.VerificationMethodType}, " +
                                                                              $"KeyTypes: {this.bindingEvent.RequestedCredentialTypes.ItemsToSingleString()} , " +
                                                                              $"OrgId: {this.bindingEvent.OrgId}, " +
                                                                              $"OrgDomain: {this.bindingEvent.OrgUrl}");
            }
            else if (!this.CanJustInTimeEnroll())
            {
                // Reading JustInTimeEnrollmentConfiguration here triggers the host's
                // OnCheckCanEnroll on first use.
                this.SetFailure(OktaBindingFailureReason.NewEnrollmentDisallowed, $"Just in time enrollment not allowed for setting {this.JustInTimeEnrollmentConfiguration}, " +
                                                                                  $"mediation {this.bindingEvent.UserMediation} and receiver {this.challengeEvent.Receiver}.");
            }
            else if (this.eventHandler.OnEnrollmentNeeded == null)
            {
                this.SetFailure(OktaBindingFailureReason.EnrollmentCallbackNotConfigured, "Account enrollment required but callback was not configured.");
            }
            else
            {
                (this.selectedEnrollment, this.IsNewEnrollment) = await this.eventHandler.OnEnrollmentNeeded.Invoke(this.eventPayload).ConfigureAwait(false);
                if (this.selectedEnrollment == null)
                {
                    this.SetFailure(OktaBindingFailureReason.NewEnrollmentCancelled, "Failed to provide an enrollment associated with " + this.bindingEvent.OrgUrl + ".");
                }
                else
                {
                    // From here, a later failure is reported as a failure that happened together
                    // with an enrollment; SetSuccess overrides this on success.
                    this.resultEvent = BindingEventType.RequestProcessWithEnrollmentFailed;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Chooses a credential and consent, signals that sign-in is in progress, collects device
        /// and integration signals, and sends the signed response. If the first send fails, it may
        /// make one fallback send with another credential chosen by ShouldRetryRequest.
        /// </summary>
        private async Task<bool> RespondToServer()
        {
            if (this.bindingEvent.UserInteractionRequired)
            {
                OktaAuthenticator.Logger.WriteInfoEx($"Requiring user interaction for mediation {this.bindingEvent.UserMediation} and origin {this.bindingEvent.Origin} " +
                                                     $"over {this.challengeEvent.Receiver}.");
                // Must be set before SetVerificationMethod, which reads it when a
                // proof-of-possession credential needs consent.
                this.requireUserConsentForSilentAuth = true;
            }

            // Update payload to contain enrollment.
            this.eventPayload = new BindingEventPayload(this.bindingEvent, this.selectedEnrollment);

            // Set authentication method and key to use for signing.
            if (!await this.SetVerificationMethod().ConfigureAwait(false))
            {
                return false;
            }

            // Only signal SignInStarted once we found a valid enrollment and updated the payload.
            this.SendUpdateEvent(BindingEventType.RequestProcessInProgress);
            // Set right after the event so that FinishRequest later sends the final result instead
            // of the not-started event.
            this.signInSignalled = true;

            // Signals are collected once and reused for the fallback attempt.
            var signals = await this.deviceContextManager.CollectDefaultSignals(this.bindingEvent, this.selectedEnrollment).ConfigureAwait(false);
            var pluginSignals = await this.deviceContextManager.CollectIntegrationSignals(this.bindingEvent).ConfigureAwait(false);

            OktaAuthenticator.Logger.WriteInfoEx($"Responding to the server with {this.selectedCredentialType} key and user consent set to {this.bindingEvent.UserConsent}...");
            var success = await this.GenerateAndSendResponse(signals, pluginSignals).ConfigureAwait(false);
            if (success)
            {
                // A completed send does not clear a failure recorded earlier, for example a
                // consent callback missing when proof-of-possession needed consent, so the request
                // still fails.
                if (this.HasError)
                {
                    return false;
                }

                this.SetSuccess();
                return true;
            }

            // Also updates selectedCredentialType and the event's consent for the second attempt
            // when a retry is allowed.
            if (!await this.ShouldRetryRequest().ConfigureAwait(false))
            {
                return false;
            }

            OktaAuthenticator.Logger.WriteInfoEx($"Falling back to {this.selectedCredentialType} key with user consent set to {this.bindingEvent.UserConsent}; potential success: {this.potentialRetrySuccess}.");

            success = await this.GenerateAndSendResponse(signals, pluginSignals).ConfigureAwait(false);
            // A fallback send that completes still counts as failure unless potentialRetrySuccess
            // is set, and the first attempt's failure reason remains. For example, after a
            // cancelled user-presence attempt, proof-of-possession is sent with consent
            // CancelledUserVerification and the result is failure.
            if (success && this.potentialRetrySuccess)
            {
                // Fallback to silent auth signaled that it would succeed, with NeedsConsent.
                this.SetSuccess();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Server error codes take priority; the HTTP status is consulted only when no listed
        /// server error matches.
        /// </summary>
        private OktaBindingFailureReason GetFailureReasonFromWebException(OktaWebException webException)
        {
            switch (webException.GetServerError())
            {
                case OktaServerError.DeviceDeactivated:
                    return OktaBindingFailureReason.EnrollmentDeactivated;
                case OktaServerError.DeviceDeleted:
                    return OktaBindingFailureReason.DeviceDeleted;
                case OktaServerError.UserNotActive:
                    return OktaBindingFailureReason.EnrollmentSuspended;
                case OktaServerError.TimeSkew:
                    return OktaBindingFailureReason.ClientTimeSkew;
                case OktaServerError.OriginMismatch:
                    return OktaBindingFailureReason.ServerOriginMismatch;
                case OktaServerError.FipsComplanceRequired:
                    return OktaBindingFailureReason.ServerFipsCompliance;
            }

            switch (webException.StatusCode)
            {
                // 429 is written as a numeric cast of HttpStatusCode.
                case (HttpStatusCode)429:
                    return OktaBindingFailureReason.ServerRequestThrottled;
                case HttpStatusCode.MethodNotAllowed:
                case HttpStatusCode.BadGateway:
                    return OktaBindingFailureReason.BadVerifyResponse;
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.Forbidden:
                    // Only the user-presence credential maps 401 and 403 to a user verification
                    // rejection; every other credential, including bio-or-PIN, maps to a silent
                    // credential rejection.
                    return this.selectedCredentialType == VerificationCredentialType.UserPresence ?
                           OktaBindingFailureReason.UserVerificationCredentialRejected :
                           OktaBindingFailureReason.SilentCredentialRejected;
                default:
                    return OktaBindingFailureReason.ServerUnknownFailure;
            }
        }

        /// <summary>
        /// Walks the requested types in server order and returns the first the method holds. A
        /// user-presence request is upgraded to bio-or-PIN when the method has that credential. For
        /// example, a request for [UserPresence, ProofOfPossession] against a method holding
        /// bio-or-PIN and proof-of-possession yields UserVerificationBioOrPin. Unknown is returned
        /// when nothing matches.
        /// </summary>
        private VerificationCredentialType GetPreferredCredential(IList<VerificationCredentialType> requestedCredentialTypes)
        {
            foreach (var requestCred in requestedCredentialTypes)
            {
                if (requestCred == VerificationCredentialType.UserPresence &&
                    this.authMethod.Credentials.TryGetValue(VerificationCredentialType.UserVerificationBioOrPin, out var uvCred))
                {
                    return VerificationCredentialType.UserVerificationBioOrPin;
                }
                else if (this.authMethod.Credentials.TryGetValue(requestCred, out var cred))
                {
                    return requestCred;
                }
            }

            return VerificationCredentialType.Unknown;
        }

        private void AddEnrollmentTelemetryData()
        {
            var telemetry = OktaAuthenticator.Telemetry;
            telemetry.AddScenarioData(
                (TelemetryDataKey.OktaAuthenticatorId, this.selectedEnrollment.AuthenticatorEnrollmentId),
                (TelemetryDataKey.OktaUserId, this.selectedEnrollment.UserId),
                (TelemetryDataKey.OktaDeviceId, this.selectedEnrollment.DeviceId)
            );

            // Only callback-created enrollments count as "JIT"; auto-matched and host-selected
            // enrollments are both labelled "AutoSelect".
            telemetry.AddOperationData(TelemetryDataKey.BindingEnrollmentSelection, this.IsNewEnrollment ? "JIT" : "AutoSelect");
        }

        /// <summary>
        /// Loads the method for the chosen enrollment and picks a credential; a missing method is
        /// reported as EnrollmentNotFound.
        /// </summary>
        private async Task<bool> SetVerificationMethod()
        {
            this.authMethod = await this.deviceContextManager
                                      .SelectEnrollmentAndGetMethod(this.bindingEvent, this.selectedEnrollment)
                                      .ConfigureAwait(false);
            if (this.authMethod == null)
            {
                this.SetFailure(OktaBindingFailureReason.EnrollmentNotFound, $"Method for enrollment {this.selectedEnrollment.AuthenticatorEnrollmentId} has no corresponding method persisted.");
                return false;
            }

            VerificationCredentialType credentialToUse = this.GetPreferredCredential(this.bindingEvent.RequestedCredentialTypes);
            // When no credential matched, Unknown falls to the default branch and the step fails
            // as EnrollmentNotFound.
            return await this.UpdateSelectedCredentialAndConsent(credentialToUse).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets the credential for the next send and writes the matching consent into the binding
        /// event; it returns false only for a credential type that is not handled.
        /// </summary>
        private async Task<bool> UpdateSelectedCredentialAndConsent(VerificationCredentialType credentialType, bool isARetry = false)
        {
            // Captured before the overwrite so the proof-of-possession branch can tell whether a
            // user-presence attempt came before it.
            var previousCredentialType = this.selectedCredentialType;
            this.selectedCredentialType = credentialType;

            // Let's consider it a potential retry success if the server is asking for multiple credentials.
            this.potentialRetrySuccess = isARetry && this.bindingEvent.RequestedCredentialTypes.Count > 1;

            switch (credentialType)
            {
                case VerificationCredentialType.UserPresence:
                    // If user presence, consent is already approved.
                    this.bindingEvent.SetUserConsent(UserConsentType.ApprovedUserVerification);
                    break;

                case VerificationCredentialType.UserVerificationBioOrPin:
                    // The server asked for user presence so we can accept that the user has already approved consent.
                    this.bindingEvent.SetUserConsent(UserConsentType.ApprovedUserVerification);
                    break;

                // Proof-of-possession consent follows the first matching rule. After a cancelled
                // user-presence attempt, consent records the cancellation. When interaction is
                // required, the host is prompted, on a first attempt or on a retry that may
                // succeed. After a temporarily unavailable user verification, the retry records
                // UVTempUnavailable. Otherwise consent is None.
                case VerificationCredentialType.ProofOfPossession:
                    var consent = UserConsentType.None;
                    // Example: on a retry with two requested types and interaction required, this
                    // is true && (false || true), so the user is prompted.
                    var requestConsentForSilentRequest = this.requireUserConsentForSilentAuth && (!isARetry || this.potentialRetrySuccess);
                    if (isARetry &&
                        previousCredentialType == VerificationCredentialType.UserPresence &&
                        this.FailureReason == OktaBindingFailureReason.UserVerificationCancelled)
                    {
                        consent = UserConsentType.CancelledUserVerification;
                        this.potentialRetrySuccess = false;
                    }
                    else if (requestConsentForSilentRequest)
                    {
                        // Either case:
                        // 1. (!isRetry); so we need to use silent auth and user consent is provided via prompt.
                        // 2. (isRetry && potentialRetrySuccess); we need to provide user consent via prompt since we might be able to succeed with silent auth.
                        consent = await this.RequestUserConsent().ConfigureAwait(false);
                        // A denied prompt turns off potential success, so the fallback send cannot
                        // count as success.
                        this.potentialRetrySuccess = isARetry && consent != UserConsentType.DeniedConsentPrompt;
                    }
                    else if (this.FailureReason == OktaBindingFailureReason.UserVerificationCredentialTemporarilyNotAvailable &&
                             !this.potentialRetrySuccess)
                    {
                        // (isARetry && !potentialRetrySuccess); re-establish the previous failure reason since no prompt is needed for this bonus check.
                        consent = UserConsentType.UVTempUnavailable;
                    }

                    this.bindingEvent.SetUserConsent(consent);
                    break;

                // Also covers Unknown from GetPreferredCredential.
                default:
                    this.bindingEvent.SetUserConsent(UserConsentType.None);
                    this.SetFailure(OktaBindingFailureReason.EnrollmentNotFound,
                        $"Selected enrollment {this.selectedEnrollment?.AuthenticatorEnrollmentId} does not have a credential of " +
                        $"type {credentialType} matching the server request.");
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false with a recorded failure when the credential is missing, signing throws a
        /// cryptographic exception, no token comes back, or the server rejects the response. Other
        /// exceptions propagate to Run.
        /// </summary>
        private async Task<bool> GenerateAndSendResponse(IDeviceSignals signals, IEnumerable<IPluginSignal> pluginSignals)
        {
            if (!this.authMethod.Credentials.TryGetValue(this.selectedCredentialType, out var keyCredential))
            {
                // Should never hit this due to check within UpdateSelectedCredentialAndConsent.
                //  But just in case there is some logic error in the future.
                this.SetFailure(OktaBindingFailureReason.CredentialMethodNotFound, $"Method {this.authMethod.Id} unexpectedly missing {this.selectedCredentialType} credential.");
                return false;
            }

            // Sign response token.
            IDeviceToken deviceToken = null;

            try
            {
                deviceToken = await this.deviceContextManager
                                        .GenerateDeviceContextToken(this.bindingEvent, signals, pluginSignals, this.selectedEnrollment, keyCredential, this.selectedCredentialType)
                                        .ConfigureAwait(false);
            }
            catch (OktaCryptographicException cryptoEx)
            {
                // The platform error code picks the reason, so a user cancelling the key prompt is
                // reported as UserVerificationCancelled, which a later retry checks.
                var failureReason = GetFailureReasonFromPlatformErrorCode(cryptoEx.ErrorCode);
                this.SetFailure(failureReason, $"Failed to generate device context with cryptographic exception, {failureReason}: {cryptoEx.Message} {cryptoEx.ErrorCode}.");
                return false;
            }

            if (deviceToken == null)
            {
                this.SetFailure(OktaBindingFailureReason.ClientErrorNoResponseContext, "GenerateDeviceContext returned null token.");
                return false;
            }

            // The encoded signed token is sent with the response type "signed_nonce".
            var challengeResponse = new DeviceChallengeResponse(deviceToken.Encoded, "signed_nonce");
            try
            {
                // True means the post completed without an OktaWebException; RespondToServer
                // decides whether that counts as success.
                await this.webClient.SendDeviceChallengeResponse(this.bindingEvent.VerificationUrl, challengeResponse).ConfigureAwait(false);
                return true;
            }
            catch (OktaWebException ex)
            {
                this.SetFailure(this.GetFailureReasonFromWebException(ex), "Failed to send verify message: " + ex.Message + ".", ex.Error);
                return false;
            }
        }

        /// <summary>
        /// Disabled and Enabled are absolute. Any other setting allows enrollment only when the
        /// request asks for user verification or arrived through the receiver named
        /// "UniversalCustomUriSchemeBinding" (compared ordinally, case-sensitive).
        /// </summary>
        private bool CanJustInTimeEnroll()
        {
            switch (this.JustInTimeEnrollmentConfiguration)
            {
                case JustInTimeEnrollmentType.Disabled:
                    return false;
                case JustInTimeEnrollmentType.Enabled:
                    return true;
                default:
                    //// The JustInTimeEnrollmentType.SilentEnrollmentDisabled option only allows JIT during a user triggered request.
                    return this.bindingEvent.UserVerification != UserVerificationType.None ||
                           this.challengeEvent.Receiver.Equals("UniversalCustomUriSchemeBinding", StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Returns null after recording a failure for a missing or empty request or an invalid
        /// token. A partial token is resolved through GetFullDeviceChallengeAsync before the
        /// binding event is built.
        /// </summary>
        private async Task<IBindingEvent> DecodeChallengeEventAsync(IDeviceChallengeEvent challengeEvent)
        {
            if (challengeEvent == null)
            {
                this.SetFailure(OktaBindingFailureReason.ChallengeRequestEmpty, "Received null event on OnDeviceProbingAsync");
                return null;
            }

            if (string.IsNullOrEmpty(challengeEvent.ChallengeRequest))
            {
                this.SetFailure(OktaBindingFailureReason.ChallengeRequestEmpty, $"Received empty challenge request on OnDeviceProbingAsync from {challengeEvent.Receiver}");
                return null;
            }

            OktaAuthenticator.Logger.WriteDebugEx($"Received event on OnDeviceProbingAsync from {challengeEvent.Receiver}");

            var challengeRequestToken = await this.DecodeChallengeRequestAsync(challengeEvent.ChallengeRequest)
                                                  .ConfigureAwait(false);
            if (challengeRequestToken == null)
            {
                return null;
            }

            if (!challengeRequestToken.HasFullPayload)
            {
                // Gives FinishRequest a payload to attach the failure to if fetching the full
                // challenge fails.
                this.eventPayload = new BindingEventPayload(challengeRequestToken.Payload);
                challengeRequestToken = await this.GetFullDeviceChallengeAsync(challengeRequestToken.Payload)
                                                  .ConfigureAwait(false);
            }

            return challengeRequestToken == null ?
                null :
                new BindingEvent(challengeRequestToken.Payload as DeviceChallengeTokenRequestPayload, challengeEvent);
        }

        /// <summary>
        /// Verifies the token with the injected validator factory; the validation status is sent to
        /// telemetry whether or not it succeeded.
        /// </summary>
        private async Task<DeviceChallengeJSonWebToken> DecodeChallengeRequestAsync(string challengeRequest)
        {
            var token = new DeviceChallengeJSonWebToken();
            var validationStatus = await token.VerifyAndDecodeAsync(challengeRequest, this.challengeValidatorFactory)
                                           .ConfigureAwait(false);

            OktaAuthenticator.Telemetry.AddOperationData(TelemetryDataKey.TokenValidationStatus, validationStatus);
            if (validationStatus != TokenValidationStatus.Success)
            {
                this.SetFailure(GetBindingFailureReason(validationStatus), "Failed to validate signature on challenge request.");
                // The raw request is logged only at debug level, after the failure reason has been
                // set.
                OktaAuthenticator.Logger.WriteDebugEx("Failed challenge request: " + challengeRequest);
                return null;
            }

            return token;
        }

        /// <summary>
        /// Accepts only a partial payload with a non-empty challenge URI. It fetches the full
        /// challenge from that URI, validates it the same way, and rejects a response that is again
        /// partial, so only one fetch is made.
        /// </summary>
        private async Task<DeviceChallengeJSonWebToken> GetFullDeviceChallengeAsync(DeviceChallengeTokenBaseRequestPayload payload)
        {
            if (!(payload is DeviceChallengeTokenPartialRequestPayload partialPayload) || string.IsNullOrEmpty(partialPayload.DeviceChallengeUri))
            {
                this.SetFailure(OktaBindingFailureReason.ChallengeRequestInvalidPartialPayload, "Received partial device challenge request payload with unexpected format.");
                return null;
            }

            OktaAuthenticator.Logger.WriteInfoEx("Requesting full device challenge from " + partialPayload.DeviceChallengeUri + ".");

            var requestBody = await this.webClient.GetFullChallengeRequest(partialPayload.DeviceChallengeUri).ConfigureAwait(false);
            if (requestBody == null || string.IsNullOrEmpty(requestBody.ChallengeRequest))
            {
                this.SetFailure(OktaBindingFailureReason.ChallengeRequestInvalidPayload, "Received full device challenge request payload with unexpected format.");
                return null;
            }

            var challengeRequestToken = await this.DecodeChallengeRequestAsync(requestBody.ChallengeRequest)
                                                  .ConfigureAwait(false);
            if (challengeRequestToken == null)
            {
                return null;
            }

            if (!challengeRequestToken.HasFullPayload)
            {
                this.SetFailure(OktaBindingFailureReason.ChallengeRequestInvalidPayload,
                                $"Response from device challenge endpoint did not contain full challenge, {challengeRequestToken.Header?.Type} {requestBody.ChallengeRequest}.");
                return null;
            }

            return challengeRequestToken;
        }

        /// <summary>
        /// New enrollments get implicit approval without a prompt. Otherwise the host's
        /// OnConfirmationRequired decides. A missing callback records Misconfiguration and leaves
        /// consent as None, and a refusal records ConsentDenied. The timed telemetry operation ends
        /// when the using block exits.
        /// </summary>
        private async Task<UserConsentType> RequestUserConsent()
        {
            var consent = UserConsentType.None;
            using (var operation = OktaAuthenticator.Telemetry.StartTimedOperation(TelemetryOperationKey.AuthUserConsent, sensitive: true))
            {
                if (this.IsNewEnrollment)
                {
                    OktaAuthenticator.Logger.WriteInfoEx($"Implicitly setting user consent for new enrollment for mediation {this.bindingEvent.UserMediation} and origin {this.bindingEvent.Origin} " +
                                                         $"over {this.challengeEvent.Receiver}.");

                    // During JIT Enrollment flow the user implicitly consents to sign using first Device Bound Credential for pop authentication.
                    consent = UserConsentType.ApprovedConsentPrompt;
                }
                else if (this.eventHandler.OnConfirmationRequired == null)
                {
                    operation.SetStatus(TelemetryEventStatus.ClientError);
                    this.SetFailure(OktaBindingFailureReason.Misconfiguration, "User consent required but callback was not configured.");
                }
                else if (await this.eventHandler.OnConfirmationRequired.Invoke(this.eventPayload).ConfigureAwait(false))
                {
                    operation.SetStatus(TelemetryEventStatus.Success);
                    consent = UserConsentType.ApprovedConsentPrompt;
                }
                else
                {
                    operation.SetStatus(TelemetryEventStatus.UserCancelled);
                    this.SetFailure(OktaBindingFailureReason.ConsentDenied, "End user did not consent to authentication.");
                    consent = UserConsentType.DeniedConsentPrompt;
                }
            }

            // Recorded after the timed operation closes, so every branch, including implicit
            // approval, reports its consent value.
            OktaAuthenticator.Telemetry.AddOperationData(TelemetryDataKey.UserConsent, consent);
            return consent;
        }

        /// <summary>
        /// Checks run in order: a user refusal of the consent prompt, server errors that no other
        /// credential can overcome, and a single requested type that was not user presence. Any of
        /// them ends the request; otherwise the fallback credential is set up.
        /// </summary>
        private async Task<bool> ShouldRetryRequest()
        {
            if (this.selectedCredentialType == VerificationCredentialType.ProofOfPossession &&
                this.bindingEvent.UserConsent == UserConsentType.DeniedConsentPrompt)
            {
                OktaAuthenticator.Logger.WriteInfoEx("Not retrying authentication rejected by user.");
                return false;
            }

            if (this.FailureReason == OktaBindingFailureReason.EnrollmentDeactivated ||
                this.FailureReason == OktaBindingFailureReason.EnrollmentSuspended ||
                this.FailureReason == OktaBindingFailureReason.ServerRequestThrottled ||
                this.FailureReason == OktaBindingFailureReason.BadVerifyResponse ||
                this.FailureReason == OktaBindingFailureReason.ServerOriginMismatch)
            {
                OktaAuthenticator.Logger.WriteInfoEx($"Not retrying verify call, fallback not possible for server error {this.FailureReason}.");
                return false;
            }

            // Bio-or-PIN counts as not user presence here, so an upgraded credential with one
            // requested type gets no retry.
            if (this.selectedCredentialType != VerificationCredentialType.UserPresence &&
                this.bindingEvent.RequestedCredentialTypes.Count == 1)
            {
                OktaAuthenticator.Logger.WriteInfoEx("Not retrying verify call, silent fallback not possible.");
                return false;
            }

            // The fallback is the second requested type when there are several, else user
            // presence. For example, a request for [UserPresence, ProofOfPossession] whose
            // bio-or-PIN attempt failed falls back to ProofOfPossession. A request for only
            // [UserPresence] retries with UserPresence again.
            VerificationCredentialType fallbackCredentialType = this.bindingEvent.RequestedCredentialTypes.Count > 1 ?
                                                                this.bindingEvent.RequestedCredentialTypes[1] :
                                                                VerificationCredentialType.UserPresence;
            if (!this.authMethod.Credentials.TryGetValue(fallbackCredentialType, out var keyCredential))
            {
                OktaAuthenticator.Logger.WriteInfoEx("Not retrying verify call, fallback credential not found.");
                return false;
            }

            // isARetry lets the consent rules react to the first attempt's failure reason and the
            // previous credential.
            return await this.UpdateSelectedCredentialAndConsent(fallbackCredentialType, isARetry: true).ConfigureAwait(false);
        }

        private void SendUpdateEvent(BindingEventType eventType)
        {
            // Does nothing when no handler or no update callback is present.
            this.eventHandler?.OnBindingEventUpdate?.Invoke(eventType, this.eventPayload);
        }

        private void SetSuccess()
        {
            this.IsSuccess = true;
            // Separates a success that needed a new enrollment from an ordinary success in the
            // final event.
            this.resultEvent = this.IsNewEnrollment ? BindingEventType.RequestProcessWithEnrollmentSucceeded : BindingEventType.RequestProcessSucceeded;
        }
    }
}
