namespace Okta.Devices.SDK.Telemetry
{
    /// <summary>
    /// Keys of tracked operations.
    /// </summary>
    public enum TelemetryOperationKey
    {
        /// <summary>
        /// Unknown operation.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Web request.
        /// </summary>
        WebRequest,

        /// <summary>
        /// Key creation.
        /// </summary>
        KeyCreation,

        /// <summary>
        /// Key access.
        /// </summary>
        KeyAccess,

        /// <summary>
        /// Authentication user consent.
        /// </summary>
        AuthUserConsent,

        /// <summary>
        /// Loopback request.
        /// </summary>
        LoopbackRequest,

        /// <summary>
        /// Custom URI request.
        /// </summary>
        CustomUriRequest,

        /// <summary>
        /// Integration signal collection.
        /// </summary>
        IntegrationSignalCollection
    }
}
