namespace Okta.Devices.SDK
{
    /// <summary>
    /// The payload for credential's events.
    /// </summary>
    public class CredentialEventPayload
    {
        /// <summary>
        /// Creates an instance of the payload.
        /// </summary>
        /// <param name="requestDomain">The okta domain.</param>
        /// <param name="correlationId">A correlation ID for tracking events.</param>
        /// <param name="errorCode">A platform error code.</param>
        public CredentialEventPayload(string requestDomain, string correlationId, PlatformErrorCode errorCode = PlatformErrorCode.None)
        {
            // IsFinal, CredentialId and CredentialType start at their defaults and are set
            // afterwards by internal code.
            this.RequestDomain = requestDomain;
            this.CorrelationId = correlationId;
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// The okta domain.
        /// </summary>
        public string RequestDomain { get; }

        /// <summary>
        /// A correlation ID for tracking events.
        /// </summary>
        public string CorrelationId { get; }

        /// <summary>
        /// A platform error code.
        /// </summary>
        public PlatformErrorCode ErrorCode { get; internal set; }

        /// <summary>
        /// Whether this is the last event related to the same initiator.
        /// </summary>
        public bool IsFinal { get; internal set; }

        /// <summary>
        /// The credential's Id.
        /// </summary>
        public string CredentialId { get; internal set; }

        /// <summary>
        /// The credential type.
        /// </summary>
        public VerificationCredentialType CredentialType { get; internal set; }
    }

    /// <summary>
    /// The payload for authentication required event.
    /// </summary>
    public class AuthenticationRequiredEventPayload : CredentialEventPayload
    {
        /// <summary>
        /// Create an instance of the payload.
        /// </summary>
        /// <param name="requestDomain">The okta domain.</param>
        /// <param name="correlationId">A correlation ID for tracking events.</param>
        /// <param name="enrollmentId">The authenticator enrollment ID</param>
        /// <param name="userId">The user ID</param>
        /// <param name="errorCode">A platform error code.</param>
        public AuthenticationRequiredEventPayload(
            string requestDomain,
            string correlationId,
            string enrollmentId,
            string userId,
            PlatformErrorCode errorCode)
               : base(requestDomain, correlationId, PlatformErrorCode.None)
        {
            // The base receives None and the error code is assigned here. The result is the same
            // as passing errorCode through to the base.
            this.UserId = userId;
            this.AuthenticatorEnrollmentId = enrollmentId;
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// The user ID
        /// </summary>
        public string UserId { get; }

        /// <summary>
        /// The authenticator enrollment ID
        /// </summary>
        public string AuthenticatorEnrollmentId { get; }
    }

    /// <summary>
    /// The payload for authentication fallback event.
    /// </summary>
    public class AuthenticationFallbackEventPayload : AuthenticationRequiredEventPayload
    {
        /// <summary>
        /// Create an instance of the payload.
        /// </summary>
        /// <param name="requestDomain">The okta domain.</param>
        /// <param name="correlationId">A correlation ID for tracking events.</param>
        /// <param name="enrollmentId">The authenticator enrollment ID</param>
        /// <param name="userId">The user ID</param>
        /// <param name="error">The error description.</param>
        /// <param name="errorCode">A platform error code.</param>
        public AuthenticationFallbackEventPayload(
            string requestDomain,
            string correlationId,
            string enrollmentId,
            string userId,
            string error,
            PlatformErrorCode errorCode)
               : base(
                    requestDomain,
                    correlationId,
                    enrollmentId,
                    userId,
                    errorCode)
        {
            // Only the error text is added; the base chain handles domain, correlation,
            // enrollment, user and error code.
            this.Error = error;
        }

        /// <summary>
        /// The error description.
        /// </summary>
        public string Error { get; }
    }
}
