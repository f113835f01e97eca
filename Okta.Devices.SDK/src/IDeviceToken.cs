/*
 * One token in three ready forms: an HTTP Authorization header value, the encoded string, and a
 * form for a request body.
 */
using System.Net.Http.Headers;

namespace Okta.Devices.SDK
{
    public interface IDeviceToken
    {
        AuthenticationHeaderValue AuthorizationHeader { get; }

        string Encoded { get; }

        string EncodedAsBody { get; }
    }
}
