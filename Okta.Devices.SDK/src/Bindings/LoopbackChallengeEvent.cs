/*
 * Turns one HTTP request taken by the loopback listener into a device challenge event. Initialize
 * logs the request and reads the Origin header. It then sets the method and path flags and passes
 * the request to the receiving binding's validator through CanContinueRequest. It either settles a
 * result early (probe or preflight answers, rejected callers, bad method or path) or parses the
 * POST body and passes the challenge request and login hint to the base Initialize. FinishRequest
 * is called afterwards to turn the base Result into a status code, an optional JSON error body and
 * a closed response. Dispose closes the response once more and tolerates the handle error that can
 * follow.
 */
using Okta.Devices.SDK.Authentication;
using Okta.Devices.SDK.Exceptions;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Serialization;
using Okta.Devices.SDK.Telemetry;
using Okta.Devices.SDK.WebClient.Payloads.Authentication;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Okta.Devices.SDK.Bindings
{
    /// <summary>
    /// Implements the <see cref="DeviceChallengeEvent"/> for the LoopBackAuthenticatorBinding.
    /// </summary>
    internal class LoopbackChallengeEvent : DeviceChallengeEvent
    {
        /// <summary>
        /// Built on first use, when the first error body is written, and then shared by every
        /// event; the default Lazy mode runs the factory only once even under concurrent first
        /// access.
        /// </summary>
        private static readonly Lazy<DataContractJsonSerializer> LazyResponseSerializer = new(GetResponseSerializer);

        // Header Names
        private const string HeaderNameConnection = "Connection";
        /// <summary>
        /// CanContinueRequest reads the Origin and Access-Control-Request-* headers and answers
        /// with the matching Access-Control-Allow-* headers on the response, so browser preflights
        /// from the calling page succeed.
        /// </summary>
        private const string HeaderNameAllowedMethods = "Access-Control-Allow-Methods";
        private const string HeaderNameOrigin = "Origin";
        private const string HeaderNameAllowedOrigin = "Access-Control-Allow-Origin";
        private const string HeaderNameAllowedHeaders = "Access-Control-Allow-Headers";
        private const string HeaderNameRequestHeaders = "Access-Control-Request-Headers";
        private const string HeaderNameRequestPrivateNetwork = "Access-Control-Request-Private-Network";
        private const string HeaderNameAllowPrivateNetwork = "Access-Control-Allow-Private-Network";

        // Header Values
        private const string HeaderValueKeepAlive = "keep-alive";
        private const string HeaderValueTrue = "true";
        /// <summary>
        /// Lists exactly the three methods that DetermineMethod recognises.
        /// </summary>
        private const string HeaderValueAllowedMethods = "POST, GET, OPTIONS";

        // Paths
        private const string PathProbe = "/probe";
        /// <summary>
        /// Compared case-insensitively against Url.AbsolutePath, so the query string does not
        /// matter: a request for "/Challenge?x=1" has AbsolutePath "/Challenge" and counts as a
        /// challenge request.
        /// </summary>
        private const string PathChallenge = "/challenge";

        // Expected error when dispose is called before the response is sent.
        private const int ErrorInvalidHandle = unchecked((int)0x80070006);

        /// <summary>
        /// Source of both the request that is read and the response that is written; FinishRequest
        /// and Dispose both close its response.
        /// </summary>
        private readonly HttpListenerContext listenerContext;
        /// <summary>
        /// Bound to the receiving binding's ValidateRequest at construction, so the binding decides
        /// whether the caller is accepted.
        /// </summary>
        private readonly Func<HttpListenerRequest, Task<LoopbackValidationResultAndCallerContext>> requestValidator;

        /// <summary>
        /// Makes the response cleanup run only once; base.Dispose is still called on every call.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Creates an instance of <see cref="LoopbackChallengeEvent"/>.
        /// </summary>
        /// <param name="listenerContext">The listener context.</param>
        /// <param name="receiver">The Loopback binding which is going to receieve the event.</param>
        public LoopbackChallengeEvent(HttpListenerContext listenerContext, ILoopbackAuthenticatorBinding receiver)
            : base(receiver)
        {
            this.listenerContext = listenerContext;
            this.requestValidator = receiver.ValidateRequest;
        }

        /// <summary>
        /// Gets a value indicating whether the request targets the challenge path.
        /// </summary>
        public bool IsChallengeRequest { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the request is a probe to see if the listener is up and listening.
        /// </summary>
        public bool IsProbeRequest { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the request is a <see cref="HttpMethod.Get"/> request.
        /// </summary>
        public bool IsGetRequest { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the request is an <see cref="HttpMethod.Options"/> request.
        /// </summary>
        public bool IsOptionsRequest { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the request is an <see cref="HttpMethod.Post"/> request.
        /// </summary>
        public bool IsPostRequest { get; private set; }

        /// <summary>
        /// Performs the validation of the request.
        /// Based on the validation, the binding result may not be success.
        /// The caller should checkt the <see cref="DeviceChallengeEvent.Result"/> of the base class.
        ///
        /// Data elements collected during validation are added to the available telemetry.
        /// </summary>
        /// <param name="request">The http request.</param>
        public async Task<bool> GetCallerContext(HttpListenerRequest request)
        {
            // The validator returns both the verdict and the caller's identity (binary, version,
            // signer).
            LoopbackValidationResultAndCallerContext context = await this.requestValidator(request)
                .ConfigureAwait(false);

            // Telemetry is recorded before the verdict is checked, so rejected callers are logged
            // too; X8 pads to eight hex digits, e.g. code 5 gives "0x00000005" and the default -1
            // gives "0xFFFFFFFF".
            OktaAuthenticator.Telemetry.AddOperationData(
                (TelemetryDataKey.CallerBinaryValidationStatus, $"0x{context.ValidationStatusCode:X8} {context.ValidationStatus}"),
                (TelemetryDataKey.CallerBinaryInfo, $"{context.BinaryName} {context.AppVersion} {context.BinaryPath}"));

            // Check the validation results.
            if (context.LoopbackValidationResult != LoopbackRequestValidationResult.Success)
            {
                // Maps the validator's error onto a binding failure reason through the private
                // overload below; a Success verdict never gets here.
                this.SetResult(context.LoopbackValidationResult);
                return false;
            }

            // Update Caller information.
            this.BinaryPath = context.BinaryPath;
            this.BinaryName = context.BinaryName;
            this.ValidationStatus = context.ValidationStatus;
            // Signer identity is kept as the certificate subject plus the SHA-256 hash of its
            // public key.
            this.SignerContext = new(context.SignerCertificateSubject, context.SignerPublicKeyHashSha256);
            this.AppVersion = context.AppVersion;
            return true;
        }

        /// <summary>
        /// Initializes the <see cref="LoopbackChallengeEvent"/>.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task representing the result of the asynchronous operation.</returns>
        public async Task Initialize(CancellationToken cancellationToken)
        {
            // Logged before the cancellation check, so even abandoned requests show up in the log.
            OktaAuthenticator.Logger.WriteInfoEx(string.Format(CultureInfo.InvariantCulture, "Received new Request. HttpMethod={0} Url={1}", listenerContext.Request.HttpMethod, listenerContext.Request.RawUrl));

            // Returning here sets no result, so Result keeps whatever state the base event already
            // has.
            if (cancellationToken.IsCancellationRequested)
            {
                OktaAuthenticator.Logger.WriteInfoEx("Cancellation token requested cancel, shutting down before validation.");
                return;
            }

            // Stored before validation because CanContinueRequest echoes it back as the allowed
            // origin.
            this.Origin = this.GetRequestHeader(HeaderNameOrigin);
            // Both flag setters must run before CanContinueRequest, which branches on these flags.
            this.DetermineMethod();
            this.DetermineRequestType();

            // False means a result has already been set, either a successful ping answer or a
            // failure, and the body must not be read.
            if (!await this.CanContinueRequest().ConfigureAwait(false))
            {
                return;
            }

            // Reached only for a validated POST to /challenge; GetPostData returns null instead of
            // throwing when parsing fails.
            DeviceChallengePostBody postBody = this.GetPostData();

            // Checked again because validation and body reading can take time.
            if (cancellationToken.IsCancellationRequested)
            {
                OktaAuthenticator.Logger.WriteInfoEx("Cancellation token requested cancel, shutting down after validation.");
                return;
            }

            // Covers both an unparsable body and a body without challengeRequest; both give
            // ChallengeRequestEmpty.
            if (postBody == null || string.IsNullOrEmpty(postBody.ChallengeRequest))
            {
                const string message = "Received invalid request, challengeRequest could not be found.";
                OktaAuthenticator.Logger.WriteErrorEx(message);
                this.SetResult(OktaBindingFailureReason.ChallengeRequestEmpty, message);
                return;
            }

            // Hands the raw challenge token and the optional login hint to the base event for
            // processing.
            this.Initialize(postBody.ChallengeRequest, postBody.LoginHint);
        }

        /// <summary>
        /// Finishes the request by writing the response header, body and cleaning up the resources.
        /// </summary>
        public async Task FinishRequest()
        {
            // A successful OPTIONS preflight gets 204 No Content, any other success gets 200 OK,
            // and any failure gets the code derived from Result.
            HttpStatusCode statusCode = (Result.IsSuccess ? (IsOptionsRequest ? HttpStatusCode.NoContent : HttpStatusCode.OK) : Result.GetReturnCode());
            OktaAuthenticator.Telemetry.AddOperationData(TelemetryDataKey.HttpStatusCode, statusCode);

            try
            {
                listenerContext.Response.StatusCode = (int)statusCode;
                // The connection is closed after this single response.
                listenerContext.Response.KeepAlive = false;
                // An error body is written only when a message exists and the failure is not a
                // security validation failure, so those failures return a status code alone.
                if (!string.IsNullOrEmpty(Result.ErrorMessage) && Result.GetTelemetryEventStatus() != TelemetryEventStatus.SecurityValidationFailure)
                {
                    IDictionary<string, string> responseObject = new Dictionary<string, string>
                    {
                        { "error", Result.ErrorMessage },
                    };
                    // With the simple dictionary format the output is a plain object such as
                    // {"error":"Response timeout."}.
                    LazyResponseSerializer.Value.WriteObject(listenerContext.Response.OutputStream, responseObject);
                }

                // Closing the stream and then the response sends the data to the client.
                listenerContext.Response.OutputStream.Close();
                listenerContext.Response.Close();
            }
            catch (HttpListenerException hlex)
            {
                // HttpListenerException here means the client went away before the response was
                // sent.
                string warningMessage = string.Format(
                    CultureInfo.InvariantCulture,
                    "Disconnect before client responded: {0} {1}",
                    hlex.Message,
                    hlex.HResult);
                OktaAuthenticator.Logger.WriteWarningEx(warningMessage);
                // Only probe-style requests overwrite the result with ClientResponseTimeout; a
                // challenge request keeps its earlier result.
                if (!this.IsChallengeRequest)
                {
                    // We only want to send error if the connection timed out when the binding if probing for app support.
                    this.MarkConnectionTimeout();
                }
            }
            catch (Exception ex) when (!ex.IsCritical())
            {
                // Other non-critical errors are logged and recorded, but the result is left
                // unchanged.
                OktaAuthenticator.Telemetry.AddOperationData(TelemetryDataKey.PlatformErrorCode, ex.HResult);
                string unexpectedMessage = "Unexpected Error sending Response " + ex.GetType().Name + " " + ex.InnerException?.GetType()?.Name + " " + ex.Message;
                OktaAuthenticator.Logger.WriteErrorEx(unexpectedMessage);
            }

            // Runs on every path, after the response attempt, whether or not it succeeded.
            this.PauseTimer();
        }

        /// <summary>
        /// Sets ClientResponseTimeout with a message, which replaces any earlier result.
        /// </summary>
        internal void MarkConnectionTimeout()
        {
            this.SetResult(OktaBindingFailureReason.ClientResponseTimeout, "Response timeout.");
        }

        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // The response is closed a second time even after FinishRequest; the catch below
                // absorbs the HResult this code treats as expected.
                if (disposing && listenerContext != null && listenerContext.Response != null)
                {
                    // Close the output stream.
                    try
                    {
                         listenerContext.Response.Close();
                    }
                    catch (HttpListenerException ex) when (ex.HResult == ErrorInvalidHandle)
                    {
                        // Expected exception if binding has been disposed.
                        OktaAuthenticator.Telemetry.WriteInfoEx("Unable to close loopback response since binding is shutting down.");
                    }
                    catch (Exception ex) when (!ex.IsCritical())
                    {
                        OktaAuthenticator.Telemetry.ReportError("Unable to close loopback response.", ex.FlattenException());
                    }
                }

                this.disposed = true;
            }

            // Called whether or not this instance was already disposed, so the base class handles
            // its own repeat calls.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Factory for the lazy serializer; UseSimpleDictionaryFormat writes the dictionary as a
        /// JSON object rather than as an array of key/value entries.
        /// </summary>
        private static DataContractJsonSerializer GetResponseSerializer()
        {
            DataContractJsonSerializerSettings serializerSettings = new DataContractJsonSerializerSettings
            {
                UseSimpleDictionaryFormat = true,
            };
            return new DataContractJsonSerializer(typeof(IDictionary<string, string>), serializerSettings);
        }

        /// <summary>
        /// Gets the post data of the request as a <see cref="DeviceChallengePostBody"/> payload.
        /// </summary>
        /// <returns>The <see cref="DeviceChallengePostBody"/> payload.</returns>
        private DeviceChallengePostBody GetPostData()
        {
            try
            {
                // Deserializes straight from the request stream; serializer errors and other
                // non-critical errors both give null, which Initialize reports as
                // ChallengeRequestEmpty.
                return OktaJsonObject.Deserialize<DeviceChallengePostBody>(listenerContext.Request.InputStream);
            }
            catch (SerializationException ex)
            {
                OktaAuthenticator.Logger.WriteDebugEx("Failed to parse post data with " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
            catch (Exception ex) when (!ex.IsCritical())
            {
                OktaAuthenticator.Logger.WriteWarningEx("Failed to parse post data with unexpected exception " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
            finally
            {
                // The input stream is closed in every outcome, including successful parsing.
                listenerContext.Request.InputStream.Close();
            }
        }

        /// <summary>
        /// Returns true only for a validated POST to /challenge; every false return has set a
        /// result first, either the ping success or a failure reason.
        /// </summary>
        private async Task<bool> CanContinueRequest()
        {
            if (!await this.GetCallerContext(this.listenerContext.Request).ConfigureAwait(false))
            {
                return false;
            }

            // The CORS headers are added only after the caller passes validation, so rejected
            // callers get none of them.
            this.SetRequestHeader(HeaderNameConnection, HeaderValueKeepAlive);
            this.SetRequestHeader(HeaderNameAllowedMethods, HeaderValueAllowedMethods);
            this.TrySetRequestHeader(HeaderNameAllowedOrigin, this.Origin);
            // Echoes whatever headers the preflight asked for; when it asked for none, the header
            // is left out.
            this.TrySetRequestHeader(HeaderNameAllowedHeaders, this.GetRequestHeader(HeaderNameRequestHeaders));

            // RFC1918 https://wicg.github.io/private-network-access/
            if (this.TryGetRequestHeader(HeaderNameRequestPrivateNetwork, out string value)
                && value.Equals(HeaderValueTrue, StringComparison.OrdinalIgnoreCase))
            {
                this.TrySetRequestHeader(HeaderNameAllowPrivateNetwork, HeaderValueTrue);
            }

            // A GET or OPTIONS to /probe or /challenge counts as a ping and gets reason None; the
            // same methods on any other path are rejected.
            if (this.IsGetRequest || this.IsOptionsRequest)
            {
                // App is probing for loopback server existence.
                if (this.IsProbeRequest || this.IsChallengeRequest)
                {
                    OktaAuthenticator.Logger.WriteInfoEx("Responding to loopback ping.");
                    OktaAuthenticator.Telemetry.AddOperationData(
                        (TelemetryDataKey.WebRequestPath, this.listenerContext.Request.Url.AbsolutePath),
                        (TelemetryDataKey.WebRequestMethod, this.listenerContext.Request.HttpMethod));
                    this.SetResult(OktaBindingFailureReason.None);
                    return false;
                }
                else
                {
                    string message = "Unexpected request path. Request Uri=" + this.listenerContext.Request.RawUrl + ".";
                    OktaAuthenticator.Logger.WriteErrorEx(message);
                    this.SetResult(OktaBindingFailureReason.ChallengeRequestUnexpectedFormat, message);
                    return false;
                }
            }

            // Any method other than GET, OPTIONS or POST ends here, e.g. PUT.
            if (!this.IsPostRequest)
            {
                string message = $"Unexpected HttpMethod {this.listenerContext.Request.HttpMethod}. Request Uri={this.listenerContext.Request.RawUrl}, expecting POST.";
                OktaAuthenticator.Logger.WriteErrorEx(message);
                this.SetResult(OktaBindingFailureReason.ChallengeRequestUnexpectedFormat, message);
                return false;
            }

            // A POST to /probe or to any other path but /challenge is rejected.
            if (!this.IsChallengeRequest)
            {
                string message = "Unexpected URL Path. Unexpected Request Uri=" + this.listenerContext.Request.RawUrl + ". Looking for /challenge.";
                OktaAuthenticator.Logger.WriteErrorEx(message);
                this.SetResult(OktaBindingFailureReason.ChallengeRequestUnexpectedFormat, message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The Headers indexer returns null when the header is absent, which TryGetRequestHeader
        /// relies on.
        /// </summary>
        private string GetRequestHeader(string name)
        {
            return listenerContext.Request.Headers[name];
        }

        private bool TryGetRequestHeader(string name, out string value)
        {
            value = this.GetRequestHeader(name);
            return value != null;
        }

        /// <summary>
        /// Despite its name, this adds to the response headers.
        /// </summary>
        private void SetRequestHeader(string name, string value)
        {
            listenerContext.Response.Headers.Add(name, value);
        }

        /// <summary>
        /// Skips null or empty values so that no header with an empty value is sent.
        /// </summary>
        private void TrySetRequestHeader(string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                this.SetRequestHeader(name, value);
            }
        }

        /// <summary>
        /// Case-insensitive; for any other method all three method flags stay false.
        /// </summary>
        private void DetermineMethod()
        {
            if (HttpMethod.Options.Method.Equals(listenerContext.Request.HttpMethod, StringComparison.OrdinalIgnoreCase))
            {
                this.IsOptionsRequest = true;
            }
            else if (HttpMethod.Get.Method.Equals(listenerContext.Request.HttpMethod, StringComparison.OrdinalIgnoreCase))
            {
                this.IsGetRequest = true;
            }
            else if (HttpMethod.Post.Method.Equals(listenerContext.Request.HttpMethod, StringComparison.OrdinalIgnoreCase))
            {
                this.IsPostRequest = true;
            }
        }

        /// <summary>
        /// For any path other than /probe or /challenge both flags stay false.
        /// </summary>
        private void DetermineRequestType()
        {
            string path = this.listenerContext.Request.Url.AbsolutePath;

            if (PathProbe.Equals(path, StringComparison.OrdinalIgnoreCase))
            {
                this.IsProbeRequest = true;
            }
            else if (PathChallenge.Equals(path, StringComparison.OrdinalIgnoreCase))
            {
                this.IsChallengeRequest = true;
            }
        }

        /// <summary>
        /// Most reasons are set with a null message, so FinishRequest writes no error body for
        /// them; Misconfiguration goes through the base overload, and any unlisted value becomes
        /// InternalClientError with a message.
        /// </summary>
        private void SetResult(LoopbackRequestValidationResult result)
        {
            switch (result)
            {
                case LoopbackRequestValidationResult.ErrorInactiveSession:
                    this.SetResult(OktaBindingFailureReason.ClientProfileInactive, null);
                    break;
                case LoopbackRequestValidationResult.ErrorRemoteRequest:
                    SetResult(OktaBindingFailureReason.RemoteRequest, null);
                    break;
                case LoopbackRequestValidationResult.ErrorMissingClientCertificate:
                case LoopbackRequestValidationResult.ErrorInvalidClientCertificate:
                    SetResult(OktaBindingFailureReason.ClientCertificateFailure, null);
                    break;
                case LoopbackRequestValidationResult.ErrorMisconfiguration:
                    base.SetResult(OktaBindingFailureReason.Misconfiguration);
                    break;
                case LoopbackRequestValidationResult.ErrorUntrustedCallerBinary:
                    SetResult(OktaBindingFailureReason.UntrustedCaller, null);
                    break;
                default:
                    SetResult(OktaBindingFailureReason.InternalClientError, "Request validation failed for unknown reason.");
                    break;
            }
        }
    }
}
