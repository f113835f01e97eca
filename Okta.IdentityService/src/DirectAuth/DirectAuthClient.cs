/*
 * Calls the direct authentication OAuth endpoints of the configured org over HTTP. The three
 * public methods differ only in which endpoint and form fields they pass to CallDirectAuthApi: an
 * out-of-band start with login and channel hints, a token poll with an oob code, or a token
 * request with a one-time passcode. CallDirectAuthApi builds the URI from the configured OrgUrl
 * and posts a form body holding the client id and secret plus every non-blank optional field. It
 * reads the JSON reply into a DirectAuthResponse whatever the HTTP status, then adds the status
 * code and request id. Failures not flagged as critical are logged, tracked and rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Runtime.Serialization.Json;

using Okta.DeviceAccess.Core.Configuration;
using Okta.DeviceAccess.Core.Logging;
using Okta.DeviceAccess.Core.Telemetry;
using Okta.DeviceAccess.Core.Helpers;

namespace Okta.IdentityService.DirectAuth
{
    internal class DirectAuthClient : IDirectAuthClient
    {
        private readonly IOktaDeviceAccessConfiguration oktaDeviceAccessConfiguration;
        private readonly IOktaDeviceAccessFileLogger logger;
        private readonly IAnalyticsManager analyticsManager;
        /// <summary>
        /// GetFinalUri sets these as the URI path, replacing any path the configured OrgUrl has.
        /// </summary>
        private const string TokenEndPoint = "/oauth2/v1/token";
        private const string OobAuthenticateEndpoint = "/oauth2/v1/oob-authenticate";
        /// <summary>
        /// Sent as grant_type; the oob-authenticate call sends no grant type.
        /// </summary>
        private const string OtpGrantType = "urn:okta:params:oauth:grant-type:otp";
        private const string OobGrantType = "urn:okta:params:oauth:grant-type:oob";
        private const string HeaderOktaRequestId = "X-Okta-Request-Id";

        public DirectAuthClient(IOktaDeviceAccessFileLogger logger, IOktaDeviceAccessConfiguration oktaDeviceAccessConfiguration, IAnalyticsManager analyticsManager)
        {
            this.logger = logger;
            this.oktaDeviceAccessConfiguration = oktaDeviceAccessConfiguration;
            this.analyticsManager = analyticsManager;
        }

        /// <summary>
        /// Posts login_hint and channel_hint to oob-authenticate, with no grant_type or scope.
        /// </summary>
        public async Task<DirectAuthResponse> CallOobEndpointAsync(string loginHint, string channelHint)
        {
            return await this.CallDirectAuthApi(
                OobAuthenticateEndpoint,
                loginHint: loginHint,
                channelHint: channelHint);
        }

        /// <summary>
        /// Posts the oob grant type with oob_code and scope "openid profile", but no login_hint.
        /// </summary>
        public async Task<DirectAuthResponse> PollForTokenAsync(string oobCode)
        {
            return await this.CallDirectAuthApi(
                TokenEndPoint,
                grantType: OobGrantType,
                oobCode: oobCode,
                scope: "openid profile");
        }

        /// <summary>
        /// Posts the otp grant type with login_hint, otp and scope "openid profile".
        /// </summary>
        public async Task<DirectAuthResponse> CallTokenEndpointAsync(string loginHint, string otp)
        {
            return await this.CallDirectAuthApi(
                TokenEndPoint,
                loginHint: loginHint,
                otp: otp,
                grantType: OtpGrantType,
                scope: "openid profile");
        }

        #region Private_Methods

        private async Task<DirectAuthResponse> CallDirectAuthApi(
            string path,
            string loginHint = null,
            string otp = null,
            string grantType = null,
            string scope = null,
            string channelHint = null,
            string oobCode = null)
        {
            // Runs before the try block, so a failure building the URI from OrgUrl is not logged
            // or tracked by the handler below.
            var uri = this.GetFinalUri(path);
            var httpRequest = new HttpRequestMessage(HttpMethod.Post, uri);

            // The login hint is written as the word Hidden, and the otp is left out of the log
            // line.
            this.logger.WriteInfo($"Calling {uri} path:{path} loginHint: Hidden grantType:{grantType} scope:{scope} channelHint:{channelHint} oobCode:{oobCode}");
            httpRequest.Headers.Add(HttpRequestHeader.ContentType.ToString(), "application/x-www-form-urlencoded");

            // Client credentials go into every request body and are read from configuration at
            // call time.
            Dictionary<string, string> postData = new Dictionary<string, string>()
            {
                { "client_id", this.oktaDeviceAccessConfiguration.ClientId },
                { "client_secret", this.oktaDeviceAccessConfiguration.ClientSecret },
            };

            // Each optional field is added only when non-blank, so null, empty and whitespace-only
            // values are dropped; for example, an otp of " " is never sent.
            if (!string.IsNullOrWhiteSpace(loginHint))
            {
                postData.Add("login_hint", loginHint);
            }

            if (!string.IsNullOrWhiteSpace(otp))
            {
                postData.Add("otp", otp);
            }

            if (!string.IsNullOrWhiteSpace(grantType))
            {
                postData.Add("grant_type", grantType);
            }

            if (!string.IsNullOrWhiteSpace(scope))
            {
                postData.Add("scope", scope);
            }

            if (!string.IsNullOrWhiteSpace(channelHint))
            {
                postData.Add("channel_hint", channelHint);
            }

            if (!string.IsNullOrWhiteSpace(oobCode))
            {
                postData.Add("oob_code", oobCode);
            }

            httpRequest.Content = new FormUrlEncodedContent(postData);

            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgentBuilder.GetUserAgent());

                    HttpResponseMessage httpResponse = await httpClient.SendAsync(httpRequest);
                    var responseStream = await (httpResponse.Content?.ReadAsStreamAsync()).ConfigureAwait(false);

                    using (responseStream)
                    {
                        // UseSimpleDictionaryFormat reads dictionaries as plain JSON objects
                        // rather than as arrays of key/value pairs.
                        var deserializerSettings = new DataContractJsonSerializerSettings();
                        deserializerSettings.UseSimpleDictionaryFormat = true;
                        DataContractJsonSerializer responseContent = new DataContractJsonSerializer(typeof(DirectAuthResponse), deserializerSettings);
                        // The body is parsed for error replies as well. A 400 reply fills Error
                        // and ErrorDescription while the token fields stay null, so callers must
                        // check HttpStatusCode or Error.
                        DirectAuthResponse directAuthResponse = responseContent.ReadObject(responseStream) as DirectAuthResponse;
                        directAuthResponse.HttpStatusCode = httpResponse.StatusCode;
                        directAuthResponse.RequestId = this.GetHeaderValue(httpResponse.Headers, HeaderOktaRequestId);

                        return directAuthResponse;
                    }
                }
            }
            catch (Exception exception) when (!exception.IsCritical(this.logger))
            {
                // Only exceptions that IsCritical does not flag reach here; they are logged, sent
                // to analytics as user-facing with severity 1, and rethrown unchanged.
                logger.WriteError($"Failed to call Direct Auth Api.", exception);
                this.analyticsManager.TrackError(exception, isUserFacing: true, severity: 1);
                throw;
            }
        }

        private string GetHeaderValue(HttpResponseHeaders headers, string headerName)
        {
            // Multiple values are joined with commas, so values a and b give "a,b"; a missing
            // header gives an empty string, not null.
            var headerValue = GetResponseHeader(headers, headerName);
            if (headerValue != null && headerValue.Any())
            {
                return string.Join(",", headerValue);
            }

            return string.Empty;
        }

        private IEnumerable<string> GetResponseHeader(HttpResponseHeaders headers, string headerName)
        {
            headers.AssertNotNull("headers");
            IEnumerable<string> results = null;
            // TryGetValues leaves results null when the header is absent, which GetHeaderValue
            // checks for.
            headers.TryGetValues(headerName, out results);

            return results;
        }

        private Uri GetFinalUri(string path, string query = null)
        {
            Uri baseUri = new Uri(this.oktaDeviceAccessConfiguration.OrgUrl);
            // UriBuilder keeps the scheme, host and port from OrgUrl and sets the path, so a path
            // already on OrgUrl is replaced, not extended.
            var uriBuilder = new UriBuilder(baseUri)
            {
                Path = path
            };

            // Query is set only when given; otherwise any query on OrgUrl is kept.
            if (query != null)
            {
                uriBuilder.Query = query;
            }

            return uriBuilder.Uri;
        }

        #endregion
    }
}
