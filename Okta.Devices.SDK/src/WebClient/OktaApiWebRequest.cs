using System;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using Okta.Devices.SDK;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Serialization;
using Okta.Devices.SDK.Telemetry;
using System.Net.Http.Headers;

namespace Okta.Devices.SDK.WebClient
{
    /// <summary>
    /// Sepcialized OktaWebRequest that sends a given request JSON object and returns 
    /// a JSON object in the response for okta client APIs.
    /// </summary>
    /// <typeparam name="TIn">Request JSON object type.</typeparam>
    /// <typeparam name="TOut">Response JSON object type.</typeparam>
    public class OktaApiWebRequest<TIn, TOut> : OktaWebRequest
        where TIn : IOktaJsonObject
        where TOut : class, IOktaJsonObject
    {
        // Always send JSON content for now.
        private const string DefaultContentType = "application/json";

        /// <summary>
        /// Creates a new OktaApiWebRequest object.
        /// </summary>
        /// <param name="uri">Endpoint URL.</param>
        /// <param name="method">Http method <see cref="HttpMethod"/>.</param>
        /// <param name="requestContent">Request object to serialize.</param>
        /// <param name="credential">A valid unexpired device token, or null.</param>
        public OktaApiWebRequest(Uri uri, HttpMethod method, TIn requestContent, IDeviceToken credential)
            : base(CreateRequest(uri, method), credential, true)
        {
            this.RequestObject = requestContent;
        }

        /// <summary>
        /// Request object to send.
        /// </summary>
        public TIn RequestObject { get; }

        /// <summary>
        /// Response object returned by the endpoint, available after SendAsync completes, a null if no response object was returned.
        /// </summary>
        public TOut ResponseObject { get; private set; }

        /// <summary>
        /// API error returned by the endpoint, if any.
        /// </summary>
        public OktaApiError ApiError { get; private set; }

        /// <summary>
        /// Sends the request and returns the response object.
        /// </summary>
        /// <param name="messageInvoker">Message invoker used to send the request.</param>
        /// <returns>The response object, or null.</returns>
        public async Task<TOut> SendAsyncWithResult(HttpMessageInvoker messageInvoker)
        {
            // SendAsync fills ResponseObject through HandleResponse, so it is read afterwards.
            await this.SendAsync(messageInvoker).ConfigureAwait(false);
            return this.ResponseObject;
        }

        /// <summary>
        /// Populate content.
        /// </summary>
        protected override void InitializeRequest()
        {
            // With no request object no content is set; Accept is still sent.
            if (this.RequestObject != null)
            {
                // RequestBody keeps the serialized bytes; the content re-decodes them as UTF-8
                // text.
                RequestBody = RequestObject.Serialize();
                SetContent(new StringContent(Encoding.UTF8.GetString(RequestBody), Encoding.UTF8, DefaultContentType));
            }

            SetAccept(DefaultContentType);
        }

        /// <summary>
        /// Deserialize the response message if on success.
        /// </summary>
        protected override async Task HandleResponse()
        {
            // Failures, empty bodies and the IOktaJsonObject placeholder type leave ResponseObject
            // null.
            if (!this.ResponseMessage.IsSuccessStatusCode || this.ResponseBody == null || this.ResponseBody.Length == 0 ||
                typeof(TOut) == typeof(IOktaJsonObject))
            {
                // non TOut response, noop.
                return;
            }

            try
            {
                this.ResponseObject = OktaJsonObject.Deserialize<TOut>(ResponseBody);
            }
            catch (SerializationException ex)
            {
                var message = $"Failed to deserialize server response to {typeof(TOut)}.";

                OktaAuthenticator.Logger.WriteWarningEx(message);

                // 499 is not a standard status; it marks that the body arrived but could not be
                // read as TOut.
                throw new OktaWebException(
                    message,
                    (HttpStatusCode)499,
                    RequestId,
                    ex);
            }
        }

        /// <summary>
        /// Deserialize the response message if on error.
        /// </summary>
        protected override Exception HandleErrorResponse(string message)
        {
            // With no body there is no API error to parse, so the base exception is used.
            if (this.ResponseBody != null && this.ResponseBody.Length != 0)
            {
                try
                {
                    this.ApiError = OktaJsonObject.Deserialize<OktaApiError>(this.ResponseBody);
#pragma warning disable SDK0006
                    // The error code and id are recorded before the typed exception is built.
                    OktaAuthenticator.Telemetry.AddOperationData(
                        (TelemetryDataKey.OktaApiErrorCode, this.ApiError.Code),
                        (TelemetryDataKey.OktaApiErrorId, this.ApiError.Id));
#pragma warning restore SDK0006
                    OktaAuthenticator.Logger.WriteWarningEx($"Received API error: {ApiError}");
                    return new OktaWebException(message, this.ApiError, this.ResponseMessage.StatusCode, this.RequestId);
                }
                catch (Exception ex) when (!ex.IsCritical())
                {
                    OktaAuthenticator.Logger.WriteDebugEx("Failed to handle error response: " + ex.Message);
                }
            }

            return base.HandleErrorResponse(message);
        }

        private static HttpRequestMessage CreateRequest(Uri uri, HttpMethod method)
        {
            return new HttpRequestMessage(method, uri);
        }
    }
}
