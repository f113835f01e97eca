using Okta.Devices.SDK.Exceptions;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Implementation of <see cref="OktaException"/> that tells why a binding request failed.
    /// </summary>
    public class OktaBindingException : OktaException
    {
        /// <summary>
        /// Creates an <see cref="OktaBindingException"/> instance.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="failureType">The reason the binding failed.</param>
        public OktaBindingException(string message, OktaBindingFailureReason failureType)
            : base(message)
        {
            this.FailureType = failureType;
        }

        /// <summary>
        /// The reason the binding failed.
        /// </summary>
        public OktaBindingFailureReason FailureType { get; }
    }
}
