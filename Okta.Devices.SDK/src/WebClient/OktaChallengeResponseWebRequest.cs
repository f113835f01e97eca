/*
 * Posts a device challenge response without a device token. When the server rejects it with an
 * invalid-token API error, it compares the response's Date header with local UTC time. A skew over
 * two minutes is stored in the exception's Data under "TimeSkew" and logged as a warning. Because
 * the response type is IOktaJsonObject, the base class never deserializes a response object.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Okta.Devices.SDK;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Serialization;
using Okta.Devices.SDK.WebClient.Errors;

namespace Okta.Devices.SDK.WebClient
{
    internal class OktaChallengeResponseWebRequest : OktaApiWebRequest<DeviceChallengeResponse, IOktaJsonObject>
    {
        /// <summary>
        /// The largest server-to-local clock difference that is not reported.
        /// </summary>
        private static readonly TimeSpan MaxAllowedTimeSkew = TimeSpan.FromMinutes(2);

        public OktaChallengeResponseWebRequest(
            Uri address,
            DeviceChallengeResponse response)
            : base(address, HttpMethod.Post, response, null)
        {
        }

        protected override Exception HandleErrorResponse(string message)
        {
            // The skew check runs only when the base returns an OktaWebException with an
            // InvalidToken code; any other exception is returned unchanged.
            var exception = base.HandleErrorResponse(message);
            var webException = exception as OktaWebException;
            if (webException?.ApiErrorCode == OktaApiErrorCode.InvalidToken)
            {
                CheckTimeSkew(webException);
            }

            return exception;
        }

        private void CheckTimeSkew(OktaWebException webException)
        {
            // A response with no Date header skips the check.
            if (ResponseMessage.Headers.Date != null)
            {
                var nowUtc = DateTimeOffset.UtcNow;

                // Device Push seems to ignore the skewness, while the original server-initiated async native requests are checking it.
                // Check for this skewness and properly populate the exception data so client will know about it.
                var timeSkew = (ResponseMessage.Headers.Date.Value - nowUtc).Duration();
                // Duration makes the difference absolute. A server at 10:05 against a local 10:00
                // gives five minutes and is reported; a difference of 90 seconds is not.
                if (timeSkew > MaxAllowedTimeSkew)
                {
                    webException.Data.Add("TimeSkew", timeSkew);
                    OktaAuthenticator.Logger.WriteWarningEx(
                        $"Detected time skew with server: Local time: {nowUtc}, Server Time: {ResponseMessage.Headers.Date.Value}, Total skew: {timeSkew.TotalSeconds}");
                }
            }
        }
    }
}
