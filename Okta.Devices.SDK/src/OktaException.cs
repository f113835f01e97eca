namespace Okta.Devices.SDK {
    using System;

    /// <summary>
    /// Base class for all exceptions that are thrown by Okta when recocnized error.
    /// </summary>
    public class OktaException : Exception {
        /// <summary>
        /// Initializes a new instance of the <see cref="OktaException" /> class.
        /// </summary>
        public OktaException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="OktaException" /> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public OktaException(string message) : base(message) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OktaException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that is the cause of the current exception, or a null reference
        /// (Nothing in Visual Basic) if no inner exception is specified.</param>
        public OktaException(string message, Exception innerException) : base(message, innerException) {
        }
    }
}
