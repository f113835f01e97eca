namespace Okta.Devices.SDK.Telemetry
{
    /// <summary>
    /// Status of a telemetry event.
    /// </summary>
    public enum TelemetryEventStatus
    {
        /// <summary>
        /// Unknown status.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Success.
        /// </summary>
        Success,

        /// <summary>
        /// Client error.
        /// </summary>
        ClientError,

        /// <summary>
        /// No account.
        /// </summary>
        NoAccount,

        /// <summary>
        /// Client not ready.
        /// </summary>
        ClientNotReady,

        /// <summary>
        /// Server error.
        /// </summary>
        OktaServerError,

        /// <summary>
        /// User verification required.
        /// </summary>
        OktaUVRequired,

        /// <summary>
        /// External server error.
        /// </summary>
        ExternalServerError,

        /// <summary>
        /// Unknown error.
        /// </summary>
        UnknownError,

        /// <summary>
        /// User cancelled.
        /// </summary>
        UserCancelled,

        /// <summary>
        /// User error.
        /// </summary>
        UserError,

        /// <summary>
        /// Developer error.
        /// </summary>
        DeveloperError,

        /// <summary>
        /// Abandoned.
        /// </summary>
        Abandoned,

        /// <summary>
        /// Disallowed.
        /// </summary>
        Disallowed,

        /// <summary>
        /// Client timeout.
        /// </summary>
        ClientTimeout,

        /// <summary>
        /// Server timeout.
        /// </summary>
        ServerTimeout,

        /// <summary>
        /// Client configuration error.
        /// </summary>
        ClientConfigurationError,

        /// <summary>
        /// Not supported.
        /// </summary>
        NotSupported,

        /// <summary>
        /// Security validation failure.
        /// </summary>
        SecurityValidationFailure
    }
}
