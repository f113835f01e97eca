namespace Okta.Devices.SDK {
    using System;

    /// <summary>
    /// Base class for all exceptions that are thrown by Okta when recocnized credential library error.
    /// </summary>
    public class OktaCredentialException : OktaException {
        /// <summary>
        /// Initializes a new instance of the <see cref="OktaCredentialException"/> class.
        /// </summary>
        public OktaCredentialException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="OktaCredentialException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public OktaCredentialException(string message) : base(message) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OktaCredentialException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that is the cause of the current exception, or a null reference
        /// (Nothing in Visual Basic) if no inner exception is specified.</param>
        public OktaCredentialException(string message, Exception innerException) : base(message, innerException) {
        }
    }
}
