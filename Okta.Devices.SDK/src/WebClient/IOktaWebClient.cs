using System.Net.Http;
using System.Threading.Tasks;
using Okta.Devices.SDK.Serialization;

namespace Okta.Devices.SDK.WebClient
{
    /// <summary>
    /// Interface for Okta web client
    /// </summary>
    public interface IOktaWebClient
    {
        /// <summary>
        /// Send HTTP Request to okta endpoint.
        /// </summary>
        /// <param name="message">Http Request</param>
        /// <param name="authToken">Identity auth token</param>
        /// <returns>Api Response</returns>
        Task<HttpResponseMessage> SendMessageAsync(HttpRequestMessage message, IDeviceToken authToken = null);

        /// <summary>
        /// Send HTTP Request to okta endpoint.
        /// </summary>
        /// <param name="method">Http method</param>
        /// <param name="uri">Endpoint Uri</param>
        /// <param name="input">Input object</param>
        /// <param name="authToken">Identity auth token</param>
        /// <returns>Api Response</returns>
        Task<TOut> SendObjectAsync<TOut, TIn>(HttpMethod method, System.Uri uri, TIn input, IDeviceToken authToken = null) where TOut : class, IOktaJsonObject where TIn : IOktaJsonObject;

        /// <summary>
        /// Send HTTP Request to okta endpoint with input but no response expected.
        /// </summary>
        /// <param name="method">Http method</param>
        /// <param name="uri">Endpoint Uri</param>
        /// <param name="input">Input object</param>
        /// <param name="authToken">Identity auth token</param>
        /// <returns>Api Response</returns>
        Task SendObjectAsyncNoResponse<TIn>(HttpMethod method, System.Uri uri, TIn input, IDeviceToken authToken = null) where TIn : IOktaJsonObject;

        /// <summary>
        /// Send HTTP Request to okta endpoint with no input and output expected.
        /// </summary>
        /// <param name="uri">Endpoint Uri</param>
        /// <param name="authToken">Identity auth token</param>
        /// <returns>Api Response</returns>
        Task<TOut> GetObjectAsync<TOut>(System.Uri uri, IDeviceToken authToken = null) where TOut : class, IOktaJsonObject;

        /// <summary>
        /// Call that takes in and executes the web request to get the output.
        /// </summary>
        /// <param name="oktaWebRequest">Deserialized request</param>
        Task SendRequestAsync(IOktaWebRequest oktaWebRequest);
    }
}
