using System.Net.Http;
using System.Threading.Tasks;
using Okta.Devices.SDK.Exceptions;
using Okta.Devices.SDK.Serialization;

namespace Okta.Devices.SDK.WebClient
{
    /// <summary>
    /// Interface that defines okta web request.
    /// Exposes an abstraction over the serialized object to the HTTP Request.
    /// </summary>
    public interface IOktaWebRequest
    {
        /// <summary>
        /// Call that converts the base request to an HTTP Request 
        /// </summary>
        /// <param name="oktaWebClient">Web Client to use while executing the request</param>
        /// <returns>Serialized request</returns>
        Task SendAsync(HttpMessageInvoker oktaWebClient);
    }
}
