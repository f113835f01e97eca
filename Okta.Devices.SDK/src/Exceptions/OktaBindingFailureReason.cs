namespace Okta.Devices.SDK.Exceptions
{
    /// <summary>
    /// Reasons why a binding request failed.
    /// </summary>
    public enum OktaBindingFailureReason
    {
        /// <summary>
        /// Unknown failure.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Success, no reason for failure.
        /// </summary>
        None,

        /// <summary>
        /// Account was not configured correctly on device.
        /// </summary>
        /// <remarks>
        /// Required values missing to perform request.
        /// </remarks>
        Misconfiguration,

        /// <summary>
        /// Device failed to complete or act on request.
        /// </summary>
        InternalClientError,

        /// <summary>
        /// Device reported timeout for an operation.
        /// </summary>
        ClientResponseTimeout,

        /// <summary>
        /// Device reported somne otehr error without any context.
        /// </summary>
        ClientErrorNoResponseContext,

        /// <summary>
        /// Device reported unknown error.
        /// </summary>
        UnexpectedClientError,

        /// <summary>
        /// User declined use device resources for this request
        /// </summary>
        ConsentDenied,

        /// <summary>
        /// User cancelled on challenger verification request.
        /// </summary>
        UserVerificationCancelled,
        
        /// <summary>
        /// Server couldn't find the enrollment record.
        /// </summary>
        EnrollmentNotFound,

        /// <summary>
        /// Server not allowing new enrollment for user.
        /// </summary>
        NewEnrollmentDisallowed,

        /// <summary>
        /// User cancelled while enrolling for device.
        /// </summary>
        NewEnrollmentCancelled,
        
        /// <summary>
        /// Server is configured to never prompt for enrollment.
        /// </summary>
        EnrollmentCallbackNotConfigured,
        
        /// <summary>
        /// Account enrollment has been deactivated on server.
        /// </summary>
        EnrollmentDeactivated,
        
        /// <summary>
        /// Account enrollment has been suspended on server.
        /// </summary>
        EnrollmentSuspended,
        
        /// <summary>
        /// Server has rejected the signed response from client.
        /// </summary>
        /// <remarks>
        /// Reasons for rejection are captured using other enum values.
        /// Most likely a misconfiguration in client/server comunication.
        /// </remarks>
        BadVerifyResponse,

        /// <summary>
        /// Challenge request has no claims in it's payload.
        /// </summary>
        ChallengeRequestEmpty,

        /// <summary>
        /// Partial challenge request doesn't have required claims.
        /// </summary>
        ChallengeRequestInvalidPartialPayload,

        /// <summary>
        /// Signed challenge request payload is invalid.
        /// </summary>
        /// <remarks>
        /// Signing wasn't performed correctly or original payload was modified.
        /// </remarks>
        ChallengeRequestInvalidPayload,

        /// <summary>
        /// Challenge request is signed with invalid or unknown key
        /// </summary>
        /// <remarks>
        /// Signed token maybe is from an different server.
        /// </remarks>
        ChallengeRequestInvalidToken,

        /// <summary>
        /// Challenge request has invalid or missing claims in it's payload.
        /// </summary>
        ChallengeRequestInvalidTokenClaim,
        
        /// <summary>
        /// Challenge request has been already used once.
        /// </summary>
        ChallengeRequestTokenReplay,
        
        /// <summary>
        /// Challenge request has digital signature issue.
        /// </summary>
        ChallengeRequestTokenBadSignature,
        
        /// <summary>
        /// Challenge request contains unknown or invalid properties.
        /// </summary>
        ChallengeRequestInvalidProperty,

        /// <summary>
        /// Challenge request is passed in an unexpected format.
        /// </summary>
        /// <remarks>
        /// Supports only Json Web Token.
        /// </remarks>
        ChallengeRequestUnexpectedFormat,
        
        /// <summary>
        /// Device doesn't have this credential.
        /// </summary>
        CredentialNotFound,
        
        /// <summary>
        /// Method requested is not available.
        /// </summary>
        CredentialMethodNotFound,
        
        /// <summary>
        /// Device reported unknown error while communicating to underlying platform resources.
        /// </summary>
        UnexpectedCredentialError,
        
        /// <summary>
        /// Silent method has policy to reject usage.
        /// </summary>
        SilentCredentialRejected,

        /// <summary>
        /// User Verification method has policy to reject usage.
        /// </summary>
        UserVerificationCredentialRejected,
        
        /// <summary>
        /// Secure platform credential is temporarily in an unavailable state.
        /// </summary>
        UserVerificationCredentialTemporarilyNotAvailable,
        
        /// <summary>
        /// Authentication failed since an update is required.
        /// </summary>
        SandboxUpdateRequired,
        
        /// <summary>
        /// Server Fault 500.
        /// </summary>
        ServerUnknownFailure,
        
        /// <summary>
        /// Server Throttled 429.
        /// </summary>
        ServerRequestThrottled,
        
        /// <summary>
        /// Orgin URL not the same as Client URL
        /// </summary>
        ServerOriginMismatch,
        
        /// <summary>
        /// Proofing (FIPS) mode mismatch.
        /// </summary>
        ServerFipsCompliance,
        
        /// <summary>
        /// Client is no longer active.
        /// </summary>
        ClientProfileInactive,

        /// <summary>
        /// Device time is not in sync. General scenario when the 
        /// device timestamp is off from the server causing issue with certificate validation.
        /// </summary>
        ClientTimeSkew,
        
        /// <summary>
        /// Device has been marked unsuable by server
        /// </summary>
        DeviceDeleted,
        
        /// <summary>
        /// Authentication was performed remotely
        /// </summary>
        RemoteRequest,

        /// <summary>
        /// Mutual TLS error - client certificate validation failed.
        /// </summary>
        ClientCertificateFailure,

        /// <summary>
        /// Calling application isn't trusted to request authentication.
        /// </summary>
        UntrustedCaller
    }
}
