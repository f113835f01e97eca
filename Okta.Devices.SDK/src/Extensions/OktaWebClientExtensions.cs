using System;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Okta.Devices.SDK.Serialization;
using Okta.Devices.SDK.WebClient;
using Okta.Devices.SDK.WebClient.Errors;
using Okta.Devices.SDK.WebClient.Payloads.Enrollment;

namespace Okta.Devices.SDK.Extensions
{
    /// <summary>
    /// Client extensions.
    /// </summary>
    public static class OktaWebClientExtensions
    {
        /// <summary>
        /// The base API URI string (https://{hostname}/api/v1).
        /// </summary>
        public const string PathApiV1 = "api/v1";

        /// <summary>
        /// The get authenticator metadata URI (https://{hostname}/api/v1/authenticators.
        /// </summary>
        public const string PathAuthenticatorMetadata = "api/v1/authenticators";

        /// <summary>
        /// The authenticator enrollment endpoint.
        /// </summary>
        public const string PathAuthenticatorEnroll = "idp/authenticators";

        /// <summary>
        /// The org keys endpoint URI  (https://{hostname}/oauth2/v1/keys.
        /// </summary>
        public const string PathOrgKeys = "oauth2/v1/keys";

        /// <summary>
        /// The org well-known endpoint URI (https://{hostname}/.well-known/okta-organization).
        /// </summary>
        public const string PathOrgWellKnown = ".well-known/okta-organization";
        /// <summary>
        /// The path for for Okta client configurations (https://{hostname}/.well-known/ov-configurations
        /// </summary>
        public const string PathOktaVerifyConfigWellKnown = ".well-known/ov-configurations";

        /// <summary>
        /// The identifier for Okta Verify on metadata entities.
        /// </summary>
        public const string PathKeyOktaVerify = "okta_verify";

        /// <summary>
        /// The metadata query for Okta Verify.
        /// </summary>
        public const string QueryOktaVerifyMetadata = "key=okta_verify&expand=methods";

        /// <summary>
        /// The path for the invalidate deviceToken service
        /// </summary>
        public const string PathOTDT = "/idp/ov/otdt-token";

        /// <summary>
        /// The path for getting the org logo
        /// </summary>
        public const string PathOrgLogo = "api/v1/mobile/org/logo";

        /// <summary>
        /// Longest normalized user-agent component, used as the default length cap below.
        /// </summary>
        private const int UserAgentComponentMaxLength = 30;

        /// <summary>
        /// Matches runs of parentheses, comma, slash, colon, semicolon, angle brackets, equals,
        /// question mark, at sign, square brackets, backslash, braces and whitespace. A whole run
        /// turns into one underscore, so "a b/c" gives "a_b_c" and "a  //b" gives "a_b".
        /// </summary>
        private static readonly Regex DisallowedUserAgentComponentCharacters =
            new Regex("[\\(\\),/:;<=>\\?@\\[\\\\\\]\\{\\}\\s]+", RegexOptions.Multiline | RegexOptions.Compiled);

        /// <summary>
        /// Tries to extract the FQDN portion of the input string if it is an absolute url.
        /// </summary>
        /// <param name="address">Address to extract from.</param>
        /// <returns>Extracted value, or the original input if the string didn't represent an absolute url.</returns>
        public static string TryGetFQDN(string address)
        {
            // Falls back to the input unchanged, so a bare host such as "example.com" comes back
            // as is, and null comes back as null.
            return TryGetFQDN(address, out var host) ? host : address;
        }

        /// <summary>
        /// Tries to extract the FQDN portion of the input string if it is an absolute url.
        /// </summary>
        /// <param name="address">Address to extract from.</param>
        /// <param name="host">The host of the input.</param>
        /// <returns>True if the input string was a valid absolute url, false otherwise.</returns>
        public static bool TryGetFQDN(string address, out string host)
        {
            if (Uri.TryCreate(address, UriKind.Absolute, out var uri))
            {
                host = uri.DnsSafeHost;
                return true;
            }

            host = null;
            return false;
        }

        /// <summary>
        /// Converts the absolute url in the input string to its scheme://host:port (URI without Path/Query/Fragment).
        /// </summary>
        /// <param name="address">The url.</param>
        /// <param name="url">The output.</param>
        /// <returns>False if the input url was not a valid absolute url.</returns>
        public static bool TryGetUrlNoPath(this string address, out string url)
        {
            if (Uri.TryCreate(address, UriKind.Absolute, out var uri))
            {
                url = uri.GetLeftPart(UriPartial.Authority);
                return true;
            }

            url = null;
            return false;
        }

        /// <summary>
        /// Compares 2 urls for equality. True if the urls are represent the same address (including scheme, case insensitive).
        /// </summary>
        /// <param name="uri">The <see cref="Uri"/> instance.</param>
        /// <param name="address">The url string to compare to.</param>
        /// <returns>True if the urls represent the same address.</returns>
        public static bool IsSameAddress(this Uri uri, string address)
        {
            // A string that does not parse as an absolute URI is never equal. Otherwise the whole
            // absolute URI is compared ignoring case, path and query included.
            return Uri.TryCreate(address, UriKind.Absolute, out var addressUri) &&
                   Uri.Compare(
                       uri,
                       addressUri,
                       UriComponents.AbsoluteUri,
                       UriFormat.SafeUnescaped,
                       StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Gets the API Error code from the <see cref="OktaApiError.Code"/> property.
        /// </summary>
        /// <param name="error">The <see cref="OktaApiError"/> instance.</param>
        /// <returns>The API error code, or <see cref="OktaApiErrorCode.Unknown"/> if unknown error code.</returns>
        public static OktaApiErrorCode GetApiErrorCode(this OktaApiError error)
        {
            // A code needs at least four characters. Its first character is dropped and the rest
            // must parse as an int that is a defined enum value. For example "E0000011" parses as
            // 11. Null, short, non-numeric or undefined codes all map to Unknown.
            if ((error?.Code == null) || (error.Code.Length < 4) ||
                !int.TryParse(error.Code.Substring(1), out var numericErrorCode) ||
                !Enum.IsDefined(typeof(OktaApiErrorCode), numericErrorCode))
            {
                return OktaApiErrorCode.Unknown;
            }

            return (OktaApiErrorCode)numericErrorCode;
        }

        /// <summary>
        /// Gets the well-known server error converted from the exception (see <see cref="OktaApiErrorCode"/>).
        /// </summary>
        /// <param name="ex">The <see cref="OktaWebException"/> instance.</param>
        /// <returns>The equivalent <see cref="OktaServerError"/> for the exception otherwise <see cref="OktaServerError.Unknown"/>.</returns>
        public static OktaServerError GetServerError(this OktaWebException ex)
        {
            if (ex == null)
            {
                return OktaServerError.Unknown;
            }

            // The same API code can mean different things under different HTTP statuses, so the
            // code is read first and then matched together with the status below.
            var error = ex.Error.GetApiErrorCode();

            if (error == OktaApiErrorCode.Unknown)
            {
                return OktaServerError.Unknown;
            }

            // DeviceDeactivated is accepted under both 410 and 403. Any code/status pair not
            // listed falls through to Unknown.
            if (ex.StatusCode == HttpStatusCode.Gone)
            {
                if (error == OktaApiErrorCode.DeviceDeleted)
                {
                    return OktaServerError.DeviceDeleted;
                }

                if (error == OktaApiErrorCode.DeviceDeactivated)
                {
                    return OktaServerError.DeviceDeactivated;
                }
            }
            else if (ex.StatusCode == HttpStatusCode.Forbidden)
            {
                if (error == OktaApiErrorCode.DeviceDeactivated)
                {
                    return OktaServerError.DeviceDeactivated;
                }

                if (error == OktaApiErrorCode.OriginMismatchDetected)
                {
                    return OktaServerError.OriginMismatch;
                }

                // An invalid token counts as time skew only when the Data entry "TimeSkew" is
                // present on the exception.
                if (error == OktaApiErrorCode.InvalidToken && ex.Data.Contains("TimeSkew"))
                {
                    return OktaServerError.TimeSkew;
                }
            }
            else if (ex.StatusCode == (HttpStatusCode)423)
            {
                if (error == OktaApiErrorCode.UserNotActive)
                {
                    return OktaServerError.UserNotActive;
                }
            }
            else if (ex.StatusCode == HttpStatusCode.BadRequest)
            {
                if (error == OktaApiErrorCode.UserVerificationRequired)
                {
                    return OktaServerError.UserVerificationRequired;
                }

                if (error == OktaApiErrorCode.FipsComplianceRequired)
                {
                    return OktaServerError.FipsComplanceRequired;
                }
            }

            return OktaServerError.Unknown;
        }

        /// <summary>
        /// Replaces any occurrence of disallowed user agent component characters by an underscore and truncates the
        /// string to a maximum length.
        /// </summary>
        /// <param name="component">User agent component.</param>
        /// <param name="maxLength">The maximum length of the string.</param>
        /// <returns>Normalized user agent component, if the input is null or empty the input is returned.</returns>
        public static string NormalizeUserAgentComponent(this string component, int maxLength = UserAgentComponentMaxLength)
        {
            // With the component as its own default, null or empty input is returned as given.
            return NormalizeUserAgentComponent(component, component, maxLength);
        }

        /// <summary>
        /// Replaces any occurrence of disallowed user agent component characters by an underscore and truncates the
        /// string to a maximum length.
        /// </summary>
        /// <param name="component">User agent component.</param>
        /// <param name="defaultValue">Default value if component is null or empty.</param>
        /// <param name="maxLength">The maximum length of the string.</param>
        /// <returns>Normalized user agent component, if the input is null or empty the default value is returned.</returns>
        public static string NormalizeUserAgentComponent(
            this string component,
            string defaultValue,
            int maxLength = UserAgentComponentMaxLength)
        {
            if (string.IsNullOrEmpty(component))
            {
                return defaultValue;
            }

            // Characters are replaced before truncating, so the length cap applies to the cleaned
            // text.
            var replaced = DisallowedUserAgentComponentCharacters.Replace(component, "_");
            // maxLength must not be negative, or Substring throws. A value of 0 yields an empty
            // string.
            return replaced.Substring(0, Math.Min(replaced.Length, maxLength));
        }

        /// <summary>
        /// Gets the authenticator metadata for the specified organization.
        /// </summary>
        /// <param name="client">The <see cref="IOktaWebClient"/> instance.</param>
        /// <param name="baseUri">The base      URL of the organization.</param>
        /// <param name="token">The device token.</param>
        /// <returns>The object loaded from the Json rooted at the Uri.</returns>
        public static async Task<OktaObjectCollection<OktaAuthenticatorPayload>> GetAuthenticatorMetadata(
            this IOktaWebClient client,
            Uri baseUri,
            IDeviceToken token)
        {
            return await client.GetObjectAsync<OktaObjectCollection<OktaAuthenticatorPayload>>(
                    BuildUri(
                        baseUri,
                        PathAuthenticatorMetadata,
                        QueryOktaVerifyMetadata),
                    token)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Perform a POST to the authenticator enrollment endpoint on the organization.
        /// </summary>
        /// <param name="client">The <see cref="IOktaWebClient"/> instance.</param>
        /// <param name="baseUri">The base URL of the organization.</param>
        /// <param name="token">The device token.</param>
        /// <param name="request">The authenticator enrollment POST request.</param>
        /// <returns>The response from the call.</returns>
        public static async Task<OktaAuthenticatorEnrollmentResponseMessage> PostAuthenticatorEnrollment(
            this IOktaWebClient client,
            Uri baseUri,
            IDeviceToken token,
            OktaAuthenticatorEnrollmentPostRequestMessage request)
        {
            return await client.SendObjectAsync<OktaAuthenticatorEnrollmentResponseMessage, OktaAuthenticatorEnrollmentPostRequestMessage>(
                    HttpMethod.Post,
                    BuildUri(baseUri, PathAuthenticatorEnroll),
                    request,
                    token)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Perform a PUT to the authenticator enrollment endpoint on the organization.
        /// </summary>
        /// <param name="client">The <see cref="IOktaWebClient"/> instance.</param>
        /// <param name="objectUri">The Uri of the object.</param>
        /// <param name="token">The device token.</param>
        /// <param name="request">The authenticator enrollment PUT request.</param>
        /// <returns>The response from the call.</returns>
        public static async Task<OktaAuthenticatorEnrollmentResponseMessage> PutAuthenticatorEnrollment(
            this IOktaWebClient client,
            Uri objectUri,
            IDeviceToken token,
            OktaAuthenticatorEnrollmentPutRequestMessage request)
        {
            return await client.SendObjectAsync<OktaAuthenticatorEnrollmentResponseMessage, OktaAuthenticatorEnrollmentPutRequestMessage>(
                    HttpMethod.Put,
                    objectUri,
                    request,
                    token)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Performs at DELETE to the provided url.
        /// </summary>
        /// <param name="client">The <see cref="IOktaWebClient"/> instance.</param>
        /// <param name="objectUri">The URL of the object to delete.</param>
        /// <param name="token">The device token.</param>
        public static async Task DeleteObject(
            this IOktaWebClient client,
            Uri objectUri,
            IDeviceToken token)
        {
            // DELETE sends no body, so null is passed and the type argument only satisfies the
            // generic signature.
            await client.SendObjectAsyncNoResponse<IOktaJsonObject>(
                    HttpMethod.Delete,
                    objectUri,
                    null,
                    token)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The URI string must be absolute, since new Uri throws otherwise. The request is disposed
        /// once it has been sent.
        /// </summary>
        internal static async Task SendDeviceChallengeResponse(this IOktaWebClient client, string uri,
            DeviceChallengeResponse encodedToken)
        {
            using (var request = new OktaChallengeResponseWebRequest(new Uri(uri), encodedToken))
            {
                await client.SendRequestAsync(request).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Gets the org keys for the specified organization.
        /// </summary>
        /// <param name="client">The <see cref="IOktaWebClient"/> instance.</param>
        /// <param name="baseUri">The base URI of the organization.</param>
        /// <returns>The deserialized object from the Json rooted at the Uri.</returns>
        public static async Task<OrganizationKeys> GetOrgKeys(
            this IOktaWebClient client,
            Uri baseUri)
        {
            // Keys and the well-known documents are fetched with a null token, so these calls
            // carry no device token.
            return await client.GetObjectAsync<OrganizationKeys>(
                    BuildUri(baseUri, PathOrgKeys),
                    null)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the enrollment-bootstrapping object from the server. This contains enough data to allow enrollment to
        /// proceed.
        /// </summary>
        /// <param name="client">The <see cref="IOktaWebClient"/> instance.</param>
        /// <param name="baseUri">The base URL of the organization.</param>
        /// <param name="token">The device token.</param>
        /// <returns>The deserialized object from the Json rooted at the Uri.</returns>
        public static async Task<EnrollmentBootstrappingPayload> GetEnrollmentBootstrappingPayload(
            this IOktaWebClient client,
            Uri baseUri,
            IDeviceToken token)
        {
            return await client.GetObjectAsync<EnrollmentBootstrappingPayload>(
                    BuildUri(baseUri, PathOTDT),
                    token)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the organization information for the specified organization. Including the org id, name, and logo URI.
        /// </summary>
        /// <param name="client">The <see cref="IOktaWebClient"/> instance.</param>
        /// <param name="baseUri">The base URI of the organization.</param>
        /// <returns>The deserialized object from the Json rooted at the Uri.</returns>
        public static async Task<OktaOrganization> GetOktaOrganization(
            this IOktaWebClient client,
            Uri baseUri)
        {
            return await client.GetObjectAsync<OktaOrganization>(
                    BuildUri(baseUri, PathOrgWellKnown),
                    null)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the logo of the org.
        /// </summary>
        /// <param name="client">The <see cref="IOktaWebClient"/> instance.</param>
        /// <param name="baseUri">The base URI of the organization.</param>
        /// <returns>The blob of the organization logo.</returns>
        public static async Task<byte[]> GetOrganizationLogo(
            this IOktaWebClient client,
            Uri baseUri)
        {
            return await client.DownloadDataAsync(BuildUri(baseUri, PathOrgLogo)).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the full information on a device challenge request.
        /// </summary>
        /// <param name="client">The <see cref="IOktaWebClient"/> instance.</param>
        /// <param name="uri">The URI of the challenge request.</param>
        public static async Task<DeviceChallengePostBody> GetFullChallengeRequest(this IOktaWebClient client, string uri)
        {
            // The challenge URI comes as a string and must be absolute, or the Uri constructor
            // throws.
            return await client.GetObjectAsync<DeviceChallengePostBody>(new Uri(uri), null).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the client configuration information for the Org's OIDC client.
        /// </summary>
        /// <param name="client">The <see cref="IOktaWebClient"/> instance.</param>
        /// <param name="baseUri">The base URI of the organization.</param>
        /// <returns>The deserialized object from the Json rooted at the Uri.</returns>
        public static async Task<OktaVerifyConfigurations> GetOktaVerifyConfigurations(
            this IOktaWebClient client,
            Uri baseUri)
        {
            return await client.GetObjectAsync<OktaVerifyConfigurations>(
                    BuildUri(baseUri, PathOktaVerifyConfigWellKnown),
                    null)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Downloads data over http.
        /// </summary>
        /// <param name="client">The <see cref="IOktaWebClient"/> instance.</param>
        /// <param name="uri">The URI of the data.</param>
        /// <returns>The raw bytes of the data.</returns>
        public static async Task<byte[]> DownloadDataAsync(this IOktaWebClient client, Uri uri)
        {
            using (var httpRequest = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                var response = await client.SendMessageAsync(httpRequest, null).ConfigureAwait(false);

                // A null body yields null instead of throwing, so callers must check the result.
                if (response.Content == null)
                {
                    return null;
                }

                return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }

        internal static Uri BuildUri(this Uri baseUri, string path, string query = null)
        {
            var uriBuilder = new UriBuilder(baseUri)
            {
                Path = path
            };

            // With no query given, any query already on baseUri is kept.
            if (query != null)
            {
                uriBuilder.Query = query;
            }

            return uriBuilder.Uri;
        }
    }
}
