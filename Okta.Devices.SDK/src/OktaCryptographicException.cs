namespace Okta.Devices.SDK
{
    /// <summary>
    /// Implementation of <see cref="OktaException"/> that lets library users know something went wrong with cryptographic operations.
    /// </summary>
    public class OktaCryptographicException : OktaException
    {
        /// <summary>
        /// Creates an <see cref="OktaCryptographicException"/> instance.
        /// </summary>
        public OktaCryptographicException()
            : this("Unexpected Cryptographic Error", PlatformErrorCode.UnknownError)
        {
        }

        /// <summary>
        /// Creates an <see cref="OktaCryptographicException"/> instance.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="errorCode">The platform specific error code.</param>
        public OktaCryptographicException(string message, PlatformErrorCode errorCode)
            : this(message, errorCode, null)
        {
        }

        /// <summary>
        /// Creates an <see cref="OktaCryptographicException"/> instance.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="errorCode">The platform specific error code.</param>
        /// <param name="innerException">Inner exception.</param>
        public OktaCryptographicException(string message, PlatformErrorCode errorCode, System.Exception innerException)
            : base(message, innerException)
        {
            // Stored separately from the base message, and appended when Message is read.
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// The platform specific error code.
        /// </summary>
        public PlatformErrorCode ErrorCode { get; }

        /// <inheritdoc/>
        public override string Message
        {
            get
            {
                // Example: message "Bad key" with UnknownError reads as "Bad key,
                // ErrorCode=UnknownError".
                return string.Format("{0}, ErrorCode={1}", base.Message, this.ErrorCode);
            }
        }
    }
}
