namespace Okta.Devices.SDK.Telemetry
{
    /// <summary>
    /// Keys of data attached to telemetry.
    /// </summary>
    public enum TelemetryDataKey
    {
        /// <summary>
        /// Unknown key.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Org domain.
        /// </summary>
        OktaOrgDomain,

        /// <summary>
        /// Org domain type.
        /// </summary>
        OrgDomainType,

        /// <summary>
        /// Org identifier.
        /// </summary>
        OktaOrgId,

        /// <summary>
        /// User identifier.
        /// </summary>
        OktaUserId,

        /// <summary>
        /// Device identifier.
        /// </summary>
        OktaDeviceId,

        /// <summary>
        /// Authenticator identifier.
        /// </summary>
        OktaAuthenticatorId,

        /// <summary>
        /// API error code.
        /// </summary>
        OktaApiErrorCode,

        /// <summary>
        /// API error identifier.
        /// </summary>
        OktaApiErrorId,

        /// <summary>
        /// HTTP status code.
        /// </summary>
        HttpStatusCode,

        /// <summary>
        /// Web request identifier.
        /// </summary>
        WebReqestId,

        /// <summary>
        /// Web request method.
        /// </summary>
        WebRequestMethod,

        /// <summary>
        /// Web request path.
        /// </summary>
        WebRequestPath,

        /// <summary>
        /// Binding type.
        /// </summary>
        BindingType,

        /// <summary>
        /// Binding origin.
        /// </summary>
        BindingOrigin,

        /// <summary>
        /// Binding failure reason.
        /// </summary>
        BindingFailureReason,

        /// <summary>
        /// Binding transaction identifier.
        /// </summary>
        BindingTransactionId,

        /// <summary>
        /// Binding enrollment selection.
        /// </summary>
        BindingEnrollmentSelection,

        /// <summary>
        /// User consent.
        /// </summary>
        UserConsent,

        /// <summary>
        /// Key type.
        /// </summary>
        KeyType,

        /// <summary>
        /// Key identifier.
        /// </summary>
        KeyIdentifier,

        /// <summary>
        /// Platform error code.
        /// </summary>
        PlatformErrorCode,

        /// <summary>
        /// Enrollment update type.
        /// </summary>
        EnrollmentUpdateType,

        /// <summary>
        /// Correlation identifier.
        /// </summary>
        CorrelationId,

        /// <summary>
        /// Integration name.
        /// </summary>
        IntegrationName,

        /// <summary>
        /// Integration type.
        /// </summary>
        IntegrationType,

        /// <summary>
        /// Integration error code.
        /// </summary>
        IntegrationErrorCode,

        /// <summary>
        /// Token validation status.
        /// </summary>
        TokenValidationStatus,

        /// <summary>
        /// Caller binary validation status.
        /// </summary>
        CallerBinaryValidationStatus,

        /// <summary>
        /// Caller binary information.
        /// </summary>
        CallerBinaryInfo
    }
}
