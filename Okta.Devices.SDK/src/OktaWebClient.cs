/*
 * Sends JSON objects and raw HTTP messages through one shared HttpClient that carries the
 * configured User-Agent on every request. The public constructor routes server certificate checks
 * to the supplied validator, while the internal one accepts a prebuilt handler or none. Typed
 * calls wrap payloads in OktaApiWebRequest objects that run against the shared client and are
 * disposed once the send completes. Dispose releases the handler and client, so the instance must
 * not be used afterward.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Serialization;
using Okta.Devices.SDK.WebClient;

namespace Okta.Devices.SDK
{
    public class OktaWebClient : IOktaWebClient,IDisposable
    {
        private readonly HttpClientHandler clientHandler;
        private readonly HttpClient client;

        
        public OktaWebClient(IWebRequestProperties requestProperties, ISecureConnnectionValidator sslValidator)
        {
            requestProperties.EnsureNotNull(nameof(requestProperties));
            sslValidator.EnsureNotNull(nameof(sslValidator));

            clientHandler = new HttpClientHandler();
            // Every TLS handshake made through this handler is accepted or rejected by the result
            // of the validator's ValidateConnection.
            clientHandler.ServerCertificateCustomValidationCallback += sslValidator.ValidateConnection;
                       
            client = new HttpClient(clientHandler);
            // Default headers apply to every request sent through this client, including requests
            // built by callers and passed to SendMessageAsync or SendRequestAsync.
            client.DefaultRequestHeaders.Add("User-Agent", requestProperties.UserAgentString);
        }

        internal OktaWebClient(IWebRequestProperties requestProperties, HttpClientHandler customClientHandler)
        {
            requestProperties.EnsureNotNull(nameof(requestProperties));

            clientHandler = customClientHandler;
            // With a null handler the client uses its default handler and clientHandler stays
            // null, which Dispose tolerates through its null-conditional call.
            client = clientHandler == null ? new HttpClient() : new HttpClient(clientHandler);
            client.DefaultRequestHeaders.Add("User-Agent", requestProperties.UserAgentString); 
        }
        
        public async Task<TOut> GetObjectAsync<TOut>(Uri uri, IDeviceToken token = null)
            where TOut : class, IOktaJsonObject
        {
            // A GET carries no body, so the input type is fixed to the interface and null is
            // passed as the input.
            return await SendObjectAsync<TOut, IOktaJsonObject>(
                HttpMethod.Get, uri, null, token).ConfigureAwait(false);
        }

        public async Task<TOut> SendObjectAsync<TOut,TIn>(HttpMethod method, Uri uri, TIn input, IDeviceToken token = null)
            where TOut : class, IOktaJsonObject
            where TIn : IOktaJsonObject
        {
            using (var webRequest = new OktaApiWebRequest<TIn,TOut>(uri, method, input, token))
            {
                return await webRequest.SendAsyncWithResult(client).ConfigureAwait(false);
            }
        }

        public async Task SendObjectAsyncNoResponse<TIn>(HttpMethod method, Uri uri, TIn input, IDeviceToken token = null)
            where TIn : IOktaJsonObject
        {
            using (var webRequest = new OktaApiWebRequest<TIn,IOktaJsonObject>(uri, method, input, token))
            {
                await webRequest.SendAsync(client).ConfigureAwait(false);
            }
        }

        public async Task<HttpResponseMessage> SendMessageAsync(HttpRequestMessage request, IDeviceToken authToken = null)
        {
            using (var webRequest = new OktaWebRequest(request, authToken, false))
            {
                await webRequest.SendAsync(client).ConfigureAwait(false);
                return webRequest.ResponseMessage;
            }
        }

        public async Task SendRequestAsync(IOktaWebRequest oktaWebRequest)
        {
            // The caller owns this request object; it is sent on the shared client but not
            // disposed here.
            await oktaWebRequest.SendAsync(client).ConfigureAwait(false);
        }
        
        private bool disposed = false;
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes every Dispose call after the first do nothing.
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                // Dispose managed state (managed objects).
                clientHandler?.Dispose();
                client?.Dispose();
            }

            disposed = true;
        }
    }
}
