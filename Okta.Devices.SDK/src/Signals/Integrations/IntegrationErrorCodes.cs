namespace Okta.Devices.SDK.Signals.Integrations
{
    /// <summary>
    /// Error codes reported while collecting integration signals.
    /// </summary>
    public enum IntegrationErrorCodes
    {
        /// <summary>
        /// No error.
        /// </summary>
        None = 0,

        /// <summary>
        /// Integration is not implemented.
        /// </summary>
        NotImplemented = -2147467263,

        /// <summary>
        /// File is located on a network path.
        /// </summary>
        FileIsNetworkPath = -2147024843,

        /// <summary>
        /// Invalid argument.
        /// </summary>
        InvalidArgument = -2147024809,

        /// <summary>
        /// File was not found.
        /// </summary>
        FileNotFound = -2147024894,

        /// <summary>
        /// Path was not found.
        /// </summary>
        PathNotFound = -2147024893,

        /// <summary>
        /// No signal was sent by the integration.
        /// </summary>
        NoSignalSent = -2147024691,

        /// <summary>
        /// Integration timed out.
        /// </summary>
        Timeout = -2147024638,

        /// <summary>
        /// Unexpected error.
        /// </summary>
        UnexpectedError = -2147467259,

        /// <summary>
        /// File is too big.
        /// </summary>
        FileTooBig = -2147024774,

        /// <summary>
        /// File sharing violation.
        /// </summary>
        FileSharingViolation = -2147024864,

        /// <summary>
        /// Integration is not ready.
        /// </summary>
        IntegrationNotReady = -2147467258,

        /// <summary>
        /// Integration is not available.
        /// </summary>
        IntegrationNotAvailable = -2147467257,

        /// <summary>
        /// Module was not found.
        /// </summary>
        ModuleNotFound = -2147024770,

        /// <summary>
        /// Server failure.
        /// </summary>
        ServerFailure = -2147467256,

        /// <summary>
        /// The integration answered with an unsuccessful HTTP status.
        /// </summary>
        HttpError = -2147467255,

        /// <summary>
        /// The plugin reported an exception it expects, such as an unsupported configuration.
        /// </summary>
        ExpectedPluginSignalExceptionCode = -2147467254,

        /// <summary>
        /// Collection was aborted.
        /// </summary>
        Aborted = -2147467260,

        /// <summary>
        /// Nothing was found.
        /// </summary>
        Error_NotFound = -2147023728
    }
}
