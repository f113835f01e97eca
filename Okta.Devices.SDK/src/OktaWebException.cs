using System.Net;

using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Serialization;
using Okta.Devices.SDK.WebClient.Errors;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Implementation of <see cref="OktaException"/> that lets library users know something went wrong with Okta API call.
    /// </summary>
    public class OktaWebException : OktaException
    {
        /// <summary>
        /// Unknown doubles as the "not yet resolved" marker, so a code that resolves to Unknown is
        /// looked up again on every read.
        /// </summary>
        private OktaApiErrorCode errorCode = OktaApiErrorCode.Unknown;

        /// <summary>
        /// Creates an <see cref="OktaWebException"/> instance.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="statusCode">Okta API response status code.</param>
        /// <param name="requestId">Okta API request ID</param>
        public OktaWebException(string message, HttpStatusCode statusCode, string requestId)
            : base(message)
        {
            // Error is left null on this path, so ApiErrorCode stays Unknown.
            this.StatusCode = statusCode;
            this.RequestId = requestId;
        }

        /// <summary>
        /// Creates an <see cref="OktaWebException"/> instance.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="error">Okta API error.</param>
        /// <param name="statusCode">Okta API response status code.</param>
        /// <param name="requestId">Okta API request ID</param>
        public OktaWebException(string message, OktaApiError error, HttpStatusCode statusCode, string requestId)
            : base(message)
        {
            this.StatusCode = statusCode;
            this.Error = error;
            this.RequestId = requestId;
        }

        /// <summary>
        /// Creates an <see cref="OktaWebException"/> instance.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="statusCode">Okta API response status code.</param>
        /// <param name="requestId">Okta API request ID</param>
        /// <param name="innerException">Inner exception.</param>
        public OktaWebException(string message, HttpStatusCode statusCode, string requestId, System.Exception innerException)
            : base(message, innerException)
        {
            this.StatusCode = statusCode;
            this.RequestId = requestId;
        }

        /// <inheritdoc/>
        public override string Message
        {
            get
            {
                // A null Error prints as empty quotes, for example "msg, HttpStatusCode=NotFound,
                // Error='', RequestId='abc'".
                return string.Format(
                    "{0}, HttpStatusCode={1}, Error='{2}', RequestId='{3}'",
                    base.Message,
                    this.StatusCode,
                    this.Error,
                    this.RequestId);
            }
        }

        /// <summary>
        /// Okta API response status code.
        /// </summary>
        public HttpStatusCode StatusCode { get; }

        /// <summary>
        /// Okta API error.
        /// </summary>
        public OktaApiError Error { get; }

        /// <summary>
        /// The API error code
        /// </summary>
        public OktaApiErrorCode ApiErrorCode
        {
            get
            {
                if (this.errorCode == OktaApiErrorCode.Unknown)
                {
                    // Resolves only when an error with a code is present; otherwise the code stays
                    // Unknown.
                    if (Error?.Code != null)
                    {
                        this.errorCode = this.Error.GetApiErrorCode();
                    }
                }

                return this.errorCode;
            }
        }

        /// <summary>
        /// Okta API request ID.
        /// </summary>
        public string RequestId { get; }

    }
}
