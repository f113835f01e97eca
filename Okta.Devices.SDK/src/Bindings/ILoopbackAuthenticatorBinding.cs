/*
 * Adds a check to a binding that takes an HttpListenerRequest and asynchronously returns a result
 * together with the caller context.
 */
using System.Net;
using System.Threading.Tasks;

namespace Okta.Devices.SDK.Bindings
{
    public interface ILoopbackAuthenticatorBinding : IAuthenticatorBinding
    {
        Task<LoopbackValidationResultAndCallerContext> ValidateRequest(HttpListenerRequest httpListenerRequest);
    }
}
