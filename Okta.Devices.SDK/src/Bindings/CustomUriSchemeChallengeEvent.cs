namespace Okta.Devices.SDK.Bindings
{
    using Okta.Devices.SDK.Exceptions;
    using Okta.Devices.SDK.Extensions;
    using System;
    using System.Collections.Specialized;
    using System.Web;

    /// <summary>
    /// A device challenge event received through a custom URI, usually built upon a HTTP to MDM service.
    /// </summary>
    public class CustomUriSchemeChallengeEvent : DeviceChallengeEvent
    {
        /// <summary>
        /// Max length for deviceChallenge path request query.
        /// </summary>
        private const int MaxQueryLength = 8192; // 8 KB, at the lower end of the typical HTTPS request header field limits.

        /// <summary>
        /// The common operation path for all device challenge requests. This should match the request path used in the HTTPS endpoint exposed through a webpage.
        /// </summary>
        private const string DeviceChallengePath = "/deviceChallenge";

        /// <summary>
        /// Construct an instance of a custom Uri challenge event.
        /// </summary>
        /// <param name="receiver">The receiver passed to dispatch the constructed events to.</param>
        public CustomUriSchemeChallengeEvent(IAuthenticatorBinding receiver)
            : base(receiver)
        {
        }

        /// <summary>
        /// Initialize the event with the custom URI request. This should be called when other apps in the system shell out a request to Okta, and the OS dispatches it to us.
        /// </summary>
        /// <param name="scheme">The scheme that the OS dispatched the URI too, which is expected to match the scheme that we register handler for. If they do not match, the request will not be processed.</param>
        /// <param name="requestUri">The request Uri that is shelled to Okta through a custom Uri.</param>
        public void Initialize(string scheme, Uri requestUri)
        {
            string challengeRequest;
            string loginHint;

            // Validation runs first so the query is only parsed once the scheme, path and length
            // checks pass; each failing step records its own failure reason through SetResult, so
            // this method sets nothing itself.
            if (this.IsRequestUriValid(scheme, requestUri) && this.TryParseCustomUriRequest(requestUri, out challengeRequest, out loginHint))
            {
                this.Initialize(challengeRequest, loginHint);
            }
        }

        /// <summary>
        /// Helper function to validate the URI received.
        /// </summary>
        /// <param name="scheme">The scheme used by the Authenticator.</param>
        /// <param name="requestUri">The request Uri that is shelled to Okta through a custom Uri.</param>
        private bool IsRequestUriValid(string scheme, Uri requestUri)
        {
            if (requestUri == null)
            {
                OktaAuthenticator.Logger.WriteWarningEx("Received request with null uri.");
                this.SetResult(OktaBindingFailureReason.ChallengeRequestUnexpectedFormat);
                return false;
            }

            // The scheme check compares case-insensitively; if scheme is null this throws rather
            // than reporting a failure result.
            if (!scheme.Equals(requestUri.Scheme, StringComparison.OrdinalIgnoreCase))
            {
                OktaAuthenticator.Logger.WriteWarningEx($"Received request on unexpected scheme {requestUri}, stop processing.");
                this.SetResult(OktaBindingFailureReason.ChallengeRequestUnexpectedFormat);
                return false;
            }

            // AbsolutePath must equal the path exactly apart from case, so a trailing slash or
            // extra segment is treated as an unexpected operation.
            if (!DeviceChallengePath.Equals(requestUri.AbsolutePath, StringComparison.OrdinalIgnoreCase))
            {
                OktaAuthenticator.Logger.WriteWarningEx($"Received unexpected operation {requestUri}, stop processing.");
                this.SetResult(OktaBindingFailureReason.ChallengeRequestUnexpectedFormat);
                return false;
            }

            // Query.Length includes the leading '?', so a query of exactly 8192 characters
            // including that mark still passes and 8193 is rejected.
            if (requestUri.Query.Length > MaxQueryLength)
            {
                OktaAuthenticator.Logger.WriteErrorEx($"Received too long query string to {requestUri.AbsolutePath} with length {requestUri.Query.Length}, stop processing.");
                this.SetResult(OktaBindingFailureReason.ChallengeRequestUnexpectedFormat);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Helper function to parse the request into its challengeRequest and loginHint components, ignoring all other query parameters.
        /// </summary>
        /// <param name="uri">The URI that was sent to the SDK.</param>
        /// <param name="challengeRequest">The extracted challenge request.</param>
        /// <param name="loginHint">The extracted login hint.</param>
        /// <returns>True if the challenge request is valid; false otherwise.</returns>
        private bool TryParseCustomUriRequest(Uri uri, out string challengeRequest, out string loginHint)
        {
            // Outputs start empty so callers see a defined value when the URI is null.
            challengeRequest = string.Empty;
            loginHint = string.Empty;
            if (uri == null)
            {
                return false;
            }

            // ParseQueryString decodes percent-encoded values, and a repeated key yields its
            // values joined by commas, which then flows through as one challenge request.
            NameValueCollection query = HttpUtility.ParseQueryString(uri.Query);
            challengeRequest = query.Get("challengeRequest");

            // A whitespace-only challengeRequest counts as missing, the same as an absent
            // parameter.
            if (string.IsNullOrWhiteSpace(challengeRequest))
            {
                // Only the parameter names are logged at error level, keeping values such as the
                // challenge out of that entry; the full URI goes to the debug log below.
                var keysString = query?.Keys == null ? "No Keys" : string.Join("; ", query.AllKeys);
                var errorString = $"Received invalid request, challengeRequest not present in custom URI query parameters. Query: {keysString}";

                this.SetResult(OktaBindingFailureReason.ChallengeRequestEmpty, "Missing challengeRequest parameter");
                OktaAuthenticator.Logger.WriteErrorEx(errorString);
                OktaAuthenticator.Logger.WriteDebugEx($"Received request: {uri}");
            }

            // The login hint is read even when the challenge is missing, but the false return
            // means the caller never uses it then; when present it may still be null.
            loginHint = query.Get("login_hint");
            return !string.IsNullOrWhiteSpace(challengeRequest);
        }
    }
}
