namespace Okta.Devices.SDK {

    using System;

    /// <summary>
    /// Base class for exceptions indicating the Authenticator SKD has encountered a critical runtime error; for example, a COMException.
    /// </summary>
    public class OktaCriticalRuntimeException : Exception {
        /// <summary>
        /// Initializes a new instance of the <see cref="OktaCriticalRuntimeException" />
        /// class.
        /// </summary>
        /// <param name="message">An error message.</param>
        public OktaCriticalRuntimeException(string message) : base(message) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OktaCriticalRuntimeException" />
        /// class.
        /// </summary>
        /// <param name="message">An error message.</param>
        /// <param name="hResult">A status code.</param>
        public OktaCriticalRuntimeException(string message, int hResult) : base(message) {
            // No Exception constructor takes a status code, so HResult is set after base(message).
            // This keeps the caller's code, such as a COM HRESULT, readable to handlers.
            this.HResult = hResult;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OktaCriticalRuntimeException" />
        /// class.
        /// </summary>
        /// <param name="message">An error message.</param>
        /// <param name="innerException">
        /// An exception that caused this exception to be thrown.
        /// </param>
        public OktaCriticalRuntimeException(string message, Exception innerException) : base(message, innerException) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OktaCriticalRuntimeException" />
        /// class.
        /// </summary>
        /// <param name="message">An error message.</param>
        /// <param name="hResult">A status code.</param>
        /// <param name="innerException">
        /// An exception that caused this exception to be thrown.
        /// </param>
        public OktaCriticalRuntimeException(string message, int hResult, Exception innerException) : base(message, innerException) {
            // The given hResult is stored even when innerException carries its own HResult. The
            // inner value is never copied onto this exception.
            this.HResult = hResult;
        }
    }
}
