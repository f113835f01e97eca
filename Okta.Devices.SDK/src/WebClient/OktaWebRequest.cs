using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Telemetry;

namespace Okta.Devices.SDK.WebClient
{
    /// <summary>
    /// Base of the SDK's web requests: sends one <see cref="HttpRequestMessage"/> carrying the device token, keeps the
    /// response and its body, and turns an unsuccessful status into an exception.
    /// </summary>
    public class OktaWebRequest : IOktaWebRequest, IDisposable
    {
        /// <summary>
        /// Response header in which the server names the request.
        /// </summary>
        private const string HeaderRequestId = "X-Okta-Request-Id";

        private const string TokenBodyContentType = "application/json";

        private readonly HttpRequestMessage requestMessage;
        private readonly IDeviceToken token;
        private readonly bool disposeMessages;
        private bool disposed;

        /// <summary>
        /// Creates a new OktaWebRequest object.
        /// </summary>
        /// <param name="requestMessage">The request to send.</param>
        /// <param name="token">A valid unexpired device token, or null.</param>
        /// <param name="disposeMessages">
        /// True when this request owns the request and response messages and disposes them with itself; false when the
        /// caller keeps them, for example to read the response after this request is disposed.
        /// </param>
        public OktaWebRequest(HttpRequestMessage requestMessage, IDeviceToken token, bool disposeMessages)
        {
            this.requestMessage = requestMessage.EnsureNotNull(nameof(requestMessage));
            this.token = token;
            this.disposeMessages = disposeMessages;
        }

        /// <summary>
        /// Response returned by the endpoint, available after SendAsync.
        /// </summary>
        public HttpResponseMessage ResponseMessage { get; private set; }

        /// <summary>
        /// Body of the response, or null when it had none.
        /// </summary>
        public byte[] ResponseBody { get; private set; }

        /// <summary>
        /// Serialized body of the request, when it has one.
        /// </summary>
        public byte[] RequestBody { get; protected set; }

        /// <summary>
        /// The server's id of the request, from the response header "X-Okta-Request-Id".
        /// </summary>
        public string RequestId { get; private set; }

        /// <summary>
        /// Sends the request, reads the response body and hands the response to <see cref="HandleResponse"/>; an
        /// unsuccessful status then throws the exception that <see cref="HandleErrorResponse"/> returns.
        /// </summary>
        /// <param name="messageInvoker">Message invoker used to send the request.</param>
        public async Task SendAsync(HttpMessageInvoker messageInvoker)
        {
            this.InitializeRequest();
            this.AddToken();

            this.ResponseMessage = await messageInvoker.SendAsync(this.requestMessage, CancellationToken.None).ConfigureAwait(false);
            this.RequestId = this.ResponseMessage.Headers.TryGetValues(HeaderRequestId, out var values) ? values.FirstOrDefault() : null;
            OktaAuthenticator.Telemetry.AddOperationData(TelemetryDataKey.WebReqestId, this.RequestId);

            if (this.ResponseMessage.Content != null)
            {
                this.ResponseBody = await this.ResponseMessage.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }

            await this.HandleResponse().ConfigureAwait(false);

            if (!this.ResponseMessage.IsSuccessStatusCode)
            {
                throw this.HandleErrorResponse(
                    $"{this.requestMessage.Method} {this.requestMessage.RequestUri?.AbsolutePath} failed with status {(int)this.ResponseMessage.StatusCode}.");
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Prepares the request before it is sent, such as its content and accepted types.
        /// </summary>
        protected virtual void InitializeRequest()
        {
        }

        /// <summary>
        /// Handles the response after its body was read, whatever its status.
        /// </summary>
        protected virtual Task HandleResponse()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds the exception thrown for an unsuccessful status.
        /// </summary>
        /// <param name="message">Description of the failed request.</param>
        protected virtual Exception HandleErrorResponse(string message)
        {
            return new OktaWebException(message, this.ResponseMessage.StatusCode, this.RequestId);
        }

        protected void SetContent(HttpContent content)
        {
            this.requestMessage.Content = content;
        }

        protected void SetAccept(string mediaType)
        {
            this.requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(mediaType));
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls do nothing.
            if (this.disposed)
            {
                return;
            }

            if (disposing && this.disposeMessages)
            {
                this.requestMessage.Dispose();
                this.ResponseMessage?.Dispose();
            }

            this.disposed = true;
        }

        /// <summary>
        /// A POST without content of its own carries the token in its body form; any other request carries it in the
        /// Authorization header.
        /// </summary>
        private void AddToken()
        {
            if (this.token == null)
            {
                return;
            }

            if (this.requestMessage.Method == HttpMethod.Post && this.requestMessage.Content == null)
            {
                this.RequestBody = Encoding.UTF8.GetBytes(this.token.EncodedAsBody);
                this.SetContent(new StringContent(this.token.EncodedAsBody, Encoding.UTF8, TokenBodyContentType));
            }
            else
            {
                this.requestMessage.Headers.Authorization = this.token.AuthorizationHeader;
            }
        }
    }
}
