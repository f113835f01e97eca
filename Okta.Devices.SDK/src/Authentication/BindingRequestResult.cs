using System;
using System.Net;
using Okta.Devices.SDK.Exceptions;
using Okta.Devices.SDK.Telemetry;

namespace Okta.Devices.SDK.Authentication
{
    /// <summary>
    ///     Wrap up the result of a binding request in an easy to consume type.
    /// </summary>
    public readonly struct BindingRequestResult : IEquatable<BindingRequestResult>
    {
        /// <summary>
        ///     Constructs a new instance of <see cref="BindingRequestResult"/>
        /// <param name="failureReason">
        ///     Why the binding function exited without success.
        /// </param>
        /// </summary>
        public BindingRequestResult(OktaBindingFailureReason failureReason)
            : this(failureReason, null)
        {
        }

        /// <summary>
        ///     Constructs a new instance of <see cref="BindingRequestResult"/>
        /// <param name="failureReason">
        ///     Why the binding function exited without success.
        /// </param>
        /// <param name="errorMessage">The error message associated with that reason if available.</param>
        /// </summary>
        public BindingRequestResult(OktaBindingFailureReason failureReason, string errorMessage) 
            : this(failureReason == OktaBindingFailureReason.None, failureReason, errorMessage)
        {
        }
        
        /// <summary>
        ///     Constructs a new instance of <see cref="BindingRequestResult"/>
        /// <param name="success">
        ///     Whether this task is considered a success, even if <paramref name="failureReason"/> != OktaBindingFailureReason.None
        /// </param>
        /// <param name="failureReason">
        ///     Why the binding function exited without success.
        /// </param>
        /// <param name="errorMessage">The error message associated with that reason if available.</param>
        /// </summary>
        public BindingRequestResult(bool success, OktaBindingFailureReason failureReason, string errorMessage)
        {
            // The success flag is stored as given, so a result can be a success while carrying a
            // failure reason, or a failure with reason None. Nothing here checks the two against
            // each other.
            IsSuccess = success;
            FailureReason = failureReason;
            ErrorMessage = errorMessage;
        }
        

        /// <summary>
        /// Constructs a new instance of <see cref="BindingRequestResult"/> from a completed task.
        /// </summary>
        internal BindingRequestResult(IBindingRequestTask task)
            : this(task.IsSuccess, task.FailureReason, task.FailureMessage)
        {
        }
        
        /// <summary>
        /// Whether the request was successful.
        /// </summary>
        public bool IsSuccess { get; }

        /// <summary>
        /// The type of failure that occured.
        /// </summary>
        public OktaBindingFailureReason FailureReason { get; }
        
        /// <summary>
        /// The error message, if available.
        /// </summary>
        public string ErrorMessage { get; }

        /// <summary>
        /// Return a 400-599 http return code based on this binding request result.
        /// </summary>
        /// <returns>
        /// <see cref="HttpStatusCode.OK"/> ---> Since there was no error, this is returned.
        /// <see cref="HttpStatusCode.Unauthorized"/> ---> due to certificate mismatches, or credential not found.
        /// <see cref="HttpStatusCode.Forbidden"/> ---> If the user, or consent has been denied.
        /// <see cref="HttpStatusCode.Gone"/> ---> If the enrollment or credential has been suspended or deactivated.
        /// <see cref="HttpStatusCode.BadRequest"/> ---> If the request has an invalid token, a claim or format.
        /// 429 (Too Many Requests) ---> If the Okta server is throttling the client.
        /// <see cref="HttpStatusCode.ServiceUnavailable"/> ---> If client or server has been set to an inactive state.
        /// <see cref="HttpStatusCode.BadGateway"/> ---> Okta has an unknown failure.
        /// <see cref="HttpStatusCode.GatewayTimeout"/> ---> Okta has timed out waiting for a client.
        /// <see cref="HttpStatusCode.InternalServerError"/> ---> Any other kind of failure.
        /// </returns>
        public HttpStatusCode GetReturnCode()
        {
            // Only FailureReason decides the code; IsSuccess and ErrorMessage are not read. A
            // result built with success true and a non-None reason still maps to that reason's
            // error code. One built with success false and reason None maps to OK.
            switch (FailureReason)
            {
                case OktaBindingFailureReason.None:
                    return HttpStatusCode.OK;
                case OktaBindingFailureReason.EnrollmentNotFound:
                case OktaBindingFailureReason.NewEnrollmentDisallowed:
                case OktaBindingFailureReason.ChallengeRequestInvalidToken:
                case OktaBindingFailureReason.ChallengeRequestInvalidTokenClaim:
                case OktaBindingFailureReason.ChallengeRequestTokenReplay:
                case OktaBindingFailureReason.ChallengeRequestTokenBadSignature:
                case OktaBindingFailureReason.CredentialNotFound:
                case OktaBindingFailureReason.CredentialMethodNotFound:
                case OktaBindingFailureReason.SandboxUpdateRequired:
                case OktaBindingFailureReason.ServerOriginMismatch:
                case OktaBindingFailureReason.ServerFipsCompliance:
                case OktaBindingFailureReason.ClientTimeSkew:
                case OktaBindingFailureReason.RemoteRequest:
                case OktaBindingFailureReason.ClientCertificateFailure:
                case OktaBindingFailureReason.UntrustedCaller:
                    // Token, credential, origin, certificate and caller checks all collapse to
                    // 401, so the status alone cannot tell them apart. ChallengeRequestTokenReplay
                    // is in this group as well, although telemetry reports it as a user error.
                    return HttpStatusCode.Unauthorized;
                case OktaBindingFailureReason.ConsentDenied:
                case OktaBindingFailureReason.UserVerificationCancelled:
                case OktaBindingFailureReason.NewEnrollmentCancelled:
                    return HttpStatusCode.Forbidden;
                case OktaBindingFailureReason.EnrollmentDeactivated:
                case OktaBindingFailureReason.EnrollmentSuspended:
                case OktaBindingFailureReason.SilentCredentialRejected:
                case OktaBindingFailureReason.UserVerificationCredentialRejected:
                case OktaBindingFailureReason.DeviceDeleted:
                    return HttpStatusCode.Gone;
                case OktaBindingFailureReason.ChallengeRequestEmpty:
                case OktaBindingFailureReason.ChallengeRequestInvalidPartialPayload:
                case OktaBindingFailureReason.ChallengeRequestInvalidPayload:
                case OktaBindingFailureReason.ChallengeRequestInvalidProperty:
                case OktaBindingFailureReason.ChallengeRequestUnexpectedFormat:
                    return HttpStatusCode.BadRequest;
                // A temporarily unavailable user-verification credential shares 429 with server
                // throttling. Telemetry reports it as ClientNotReady rather than as a server
                // error.
                case OktaBindingFailureReason.UserVerificationCredentialTemporarilyNotAvailable:
                case OktaBindingFailureReason.ServerRequestThrottled:
                    // The HttpStatusCode enum in .NET Standard 2.0 has no named member for 429, so
                    // the number is cast. The result is still a valid HttpStatusCode value, and
                    // its ToString gives "429".
                    return (HttpStatusCode)429;
                case OktaBindingFailureReason.ClientProfileInactive:
                    return HttpStatusCode.ServiceUnavailable;
                case OktaBindingFailureReason.ClientResponseTimeout:
                    return HttpStatusCode.GatewayTimeout;
                case OktaBindingFailureReason.ServerUnknownFailure:
                    return HttpStatusCode.BadGateway;
                // Every reason not listed above lands here as 500. That includes
                // InternalClientError, ClientErrorNoResponseContext, UnexpectedClientError,
                // UnexpectedCredentialError, Misconfiguration, EnrollmentCallbackNotConfigured and
                // BadVerifyResponse. Any enum value added later also lands here unless it gets its
                // own case.
                default:
                    return HttpStatusCode.InternalServerError;
            }
        }
        
        /// <summary>
        /// Convert an <see cref="OktaBindingFailureReason"/> to a <see cref="TelemetryEventStatus"/> object.
        /// </summary>
        public TelemetryEventStatus GetTelemetryEventStatus()
        {
            // This grouping is independent of GetReturnCode. ServerRequestThrottled is 429 there
            // but OktaServerError here, ServerFipsCompliance is 401 there but Disallowed here, and
            // NewEnrollmentCancelled is 403 there but NoAccount here. A reason added to one switch
            // needs a matching decision in the other.
            switch (FailureReason)
            {
                case OktaBindingFailureReason.None:
                    return TelemetryEventStatus.Success;
                case OktaBindingFailureReason.EnrollmentNotFound:
                case OktaBindingFailureReason.NewEnrollmentDisallowed:
                case OktaBindingFailureReason.NewEnrollmentCancelled:
                case OktaBindingFailureReason.CredentialNotFound:
                case OktaBindingFailureReason.CredentialMethodNotFound:
                    return TelemetryEventStatus.NoAccount;
                // Both an inactive client profile and a temporarily unavailable user-verification
                // credential report ClientNotReady; the second has its own case further down.
                case OktaBindingFailureReason.ClientProfileInactive:
                    return TelemetryEventStatus.ClientNotReady;
                case OktaBindingFailureReason.InternalClientError:
                case OktaBindingFailureReason.ClientErrorNoResponseContext:
                case OktaBindingFailureReason.UnexpectedClientError:
                case OktaBindingFailureReason.UnexpectedCredentialError:
                case OktaBindingFailureReason.SandboxUpdateRequired:
                case OktaBindingFailureReason.ClientTimeSkew:
                    return TelemetryEventStatus.ClientError;
                case OktaBindingFailureReason.Misconfiguration:
                case OktaBindingFailureReason.EnrollmentCallbackNotConfigured:
                    return TelemetryEventStatus.ClientConfigurationError;
                case OktaBindingFailureReason.ClientResponseTimeout:
                    return TelemetryEventStatus.ClientTimeout;
                case OktaBindingFailureReason.UserVerificationCredentialTemporarilyNotAvailable:
                    return TelemetryEventStatus.ClientNotReady;
                case OktaBindingFailureReason.ConsentDenied:
                case OktaBindingFailureReason.UserVerificationCancelled:
                    return TelemetryEventStatus.UserCancelled;
                case OktaBindingFailureReason.EnrollmentDeactivated:
                case OktaBindingFailureReason.EnrollmentSuspended:
                case OktaBindingFailureReason.SilentCredentialRejected:
                case OktaBindingFailureReason.UserVerificationCredentialRejected:
                case OktaBindingFailureReason.ServerFipsCompliance:
                case OktaBindingFailureReason.DeviceDeleted:
                    return TelemetryEventStatus.Disallowed;
                case OktaBindingFailureReason.BadVerifyResponse:
                case OktaBindingFailureReason.ChallengeRequestEmpty:
                case OktaBindingFailureReason.ChallengeRequestInvalidPartialPayload:
                case OktaBindingFailureReason.ChallengeRequestInvalidPayload:
                case OktaBindingFailureReason.ChallengeRequestInvalidProperty:
                case OktaBindingFailureReason.ChallengeRequestUnexpectedFormat:
                case OktaBindingFailureReason.ServerUnknownFailure:
                case OktaBindingFailureReason.ServerRequestThrottled:
                    return TelemetryEventStatus.OktaServerError;
                case OktaBindingFailureReason.ChallengeRequestInvalidToken:
                case OktaBindingFailureReason.ChallengeRequestInvalidTokenClaim:
                case OktaBindingFailureReason.ChallengeRequestTokenBadSignature:
                case OktaBindingFailureReason.ServerOriginMismatch:
                case OktaBindingFailureReason.RemoteRequest:
                case OktaBindingFailureReason.ClientCertificateFailure:
                case OktaBindingFailureReason.UntrustedCaller:
                    return TelemetryEventStatus.SecurityValidationFailure;
                case OktaBindingFailureReason.ChallengeRequestTokenReplay:
                    return TelemetryEventStatus.UserError;
                // Any reason without a case here, including values added to the enum later,
                // reports UnknownError instead of throwing.
                default:
                    return TelemetryEventStatus.UnknownError;
            }
        }

        /// <summary>
        /// Overloaded equality comparer, which works in any language.
        /// </summary>
        public static bool operator ==(BindingRequestResult left, BindingRequestResult right) => left.Equals(right);

        /// <summary>
        /// Overloaded inequality comparer, which works in any language.
        /// </summary>
        public static bool operator !=(BindingRequestResult left, BindingRequestResult right) => !(left == right);

        /// <inheritdoc cref="ValueType.Equals(object)"/>
        public override bool Equals(object obj)
        {
            // A null or any other boxed type compares unequal. A boxed BindingRequestResult is
            // unboxed into a copy and compared field by field.
            if (obj is BindingRequestResult result)
                return Equals(result);
            return false;
        }

        /// <inheritdoc cref="ValueType.GetHashCode"/>
        public override int GetHashCode()
        {
            // This hashes exactly the three fields Equals compares, so equal results hash equally,
            // and a null ErrorMessage is accepted. Both sides compare the message ordinally and
            // case-sensitively. System.HashCode is seeded per process, so the value must not be
            // stored or sent elsewhere.
            return HashCode.Combine(IsSuccess, ErrorMessage, FailureReason);
        }

        /// <summary>
        /// Compare this instance against another.
        /// </summary>
        public bool Equals(BindingRequestResult other) =>
            other.IsSuccess == IsSuccess && other.FailureReason == FailureReason && other.ErrorMessage == ErrorMessage;
    }
}
