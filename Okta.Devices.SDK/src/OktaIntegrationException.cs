using Okta.Devices.SDK.Signals.Integrations;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Implementation of <see cref="OktaException"/> that lets library users know something went wrong with Okta Device intergration.
    /// </summary>
    public class OktaIntegrationException : OktaException
    {
        /// <summary>
        /// Creates an <see cref="OktaIntegrationException"/> instance.
        /// </summary>
        public OktaIntegrationException()
            : this("Unexpected Integration Error", IntegrationErrorCodes.UnexpectedError)
        {
        }

        /// <summary>
        /// Creates an <see cref="OktaIntegrationException"/> instance.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="errorCode">The platform specific error code.</param>
        public OktaIntegrationException(string message, IntegrationErrorCodes errorCode)
            : this(message, errorCode, null)
        {
        }

        /// <summary>
        /// Creates an <see cref="OktaIntegrationException"/> instance.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="errorCode">The platform specific error code.</param>
        /// <param name="innerException">Inner exception.</param>
        public OktaIntegrationException(string message, IntegrationErrorCodes errorCode, System.Exception innerException)
            : base(message, innerException)
        {
            // Stored separately from the base message, and appended when Message is read.
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// The platform specific error code.
        /// </summary>
        public IntegrationErrorCodes ErrorCode { get; }

        /// <inheritdoc/>
        public override string Message
        {
            get
            {
                // Example: "Failed" with UnexpectedError reads as "Failed,
                // ErrorCode=UnexpectedError".
                return string.Format("{0}, ErrorCode={1}", base.Message, this.ErrorCode);
            }
        }
    }
}
