using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using Okta.Devices.SDK.Authentication;
using Okta.Devices.SDK.Exceptions;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Serialization;

namespace Okta.Devices.SDK.Bindings
{
    /// <summary>
    /// Base class for implementations of authenticator bindings that listen on http loopback
    /// </summary>
    /// <inheritdoc cref="AuthenticatorBinding"/>
    public class LoopbackAuthenticatorBinding : AuthenticatorBinding, ILoopbackAuthenticatorBinding
    {
        protected const int DefaultRequestCorrelationTimeout = 1000;

        /// <summary>
        /// Tried in this order on every attempt; the first port whose listener starts is used.
        /// </summary>
        protected static readonly List<ushort> PossiblePorts = new List<ushort> { 8769, 65111, 65121, 65131, 65141, 65151 };
        /// <summary>
        /// Only the IPv4 loopback address is bound, so no prefix is ever registered for ::1 or
        /// external interfaces.
        /// </summary>
        private const string HostAddress = "127.0.0.1";

        private readonly int correlationWindowMilliseconds;
        private readonly ConcurrentQueue<DateTimeOffset> probeGetRequestQueue = new ConcurrentQueue<DateTimeOffset>();
        private readonly ConcurrentQueue<DateTimeOffset> challengeOptionsRequestQueue = new ConcurrentQueue<DateTimeOffset>();
        private readonly IPlatformOSProfileAbstraction platformAbstraction;
        private readonly string accountIdentifier;

        private HttpListener httpListener;
        private bool disposed;
        private bool closing;
        private CancellationTokenSource cancellationTokenSource;

        /// <inheritdoc cref="AuthenticatorBinding"/>
        public LoopbackAuthenticatorBinding(IPlatformOSProfileAbstraction platformAbstraction)
            : this(platformAbstraction, DefaultRequestCorrelationTimeout)
        {
        }

        /// <inheritdoc cref="AuthenticatorBinding"/>
        /// <param name="correlationWindowMilliseconds">
        /// Correlation window determines how at probe GET request and OPTIONS request need to be handled in this amount of time to be correlated as part of same request
        /// </param>
        public LoopbackAuthenticatorBinding(IPlatformOSProfileAbstraction platformAbstraction, int correlationWindowMilliseconds)
            : this(platformAbstraction, correlationWindowMilliseconds, nameof(LoopbackAuthenticatorBinding))
        {
        }

        /// <inheritdoc cref="AuthenticatorBinding"/>
        /// <param name="correlationWindowMilliseconds">
        /// Correlation window determines how at probe GET request and OPTIONS request need to be handled in this amount of time to be correlated as part of same request
        /// </param>
        /// <param name="bindingName">The name of the binding to register with, useful for maintaining multiple listeners in same process for same product</param>
        protected LoopbackAuthenticatorBinding(IPlatformOSProfileAbstraction platformAbstraction, int correlationWindowMilliseconds, string bindingName)
            : base (bindingName, AuthenticatorBindingType.Loopback, true)
        {
            this.platformAbstraction = platformAbstraction;
            this.correlationWindowMilliseconds = correlationWindowMilliseconds;
            this.closing = false;
            // The log lines below carry this identifier rather than Environment.UserName.
            this.accountIdentifier = Environment.UserName.PiiToId();
        }

        /// <inheritdoc/>
        public string ListenerPrefix { get; protected set; }

        /// <inheritdoc/>
        public ushort ListenerPort { get; private set; }

        /// <inheritdoc/>
        public bool IsListening => this.httpListener?.IsListening ?? false;

        /// <summary>
        /// Reads true when no token source exists, that is before StartListener and after Close or
        /// EnsureCancelled.
        /// </summary>
        protected bool IsCancelled => this.cancellationTokenSource?.IsCancellationRequested ?? true;

        #region Public Methods
        /// <inheritdoc/>
        public override void Register()
        {
            // A leftover listener from an earlier Register is closed first, so two listeners never
            // compete for the same port list.
            if (this.httpListener != null)
            {
                OktaAuthenticator.Logger.WriteWarningEx("Expected HttpListerner to be null in Register call");
                this.Close();
            }

            // When HttpListener is unsupported, base.Register is not called and nothing listens.
            if (!HttpListener.IsSupported)
            {
                OktaAuthenticator.Logger.WriteErrorEx("Httplisterner is not supported. Loopback server will not work.");
                return;
            }

            // The base registration runs before any port is bound, so it has already happened if
            // StartListener throws OktaBindingException.
            base.Register();

            this.StartListener();
        }

        /// <inheritdoc/>
        public override void Unregister()
        {
            base.Unregister();

            this.Close();
        }

        /// <inheritdoc/>
        public virtual async Task<LoopbackValidationResultAndCallerContext> ValidateRequest(HttpListenerRequest incomingRequest)
        {
            if (incomingRequest == null)
            {
                return new LoopbackValidationResultAndCallerContext(LoopbackRequestValidationResult.Unknown, null, null, WebClient.Payloads.Authentication.BinarySignatureValidationResult.Unknown, -1, null, null, null);
            }

            // The session check comes before the address check. Only this rejection fires a
            // RequestProcessNotStarted binding event.
            if (!platformAbstraction.RunningInActiveSession())
            {
                OktaAuthenticator.Logger.WriteInfoEx("Received request on inactive user session, rejecting request");
                FireBindingEvent(BindingEventType.RequestProcessNotStarted, new BindingEventPayload(OktaBindingFailureReason.ClientProfileInactive, OktaAuthenticator.Telemetry.EnsureCorrelationId()));
                return new LoopbackValidationResultAndCallerContext(LoopbackRequestValidationResult.ErrorInactiveSession, null, null, WebClient.Payloads.Authentication.BinarySignatureValidationResult.Unknown, -1, null, null, null);
            }

            if (!incomingRequest.LocalEndPoint.Address.Equals(incomingRequest.RemoteEndPoint.Address))
            {
                OktaAuthenticator.Logger.WriteWarningEx($"Received request on from external IP address {incomingRequest.RemoteEndPoint.Address}, rejecting request");
                return new LoopbackValidationResultAndCallerContext(LoopbackRequestValidationResult.ErrorRemoteRequest, null, null, WebClient.Payloads.Authentication.BinarySignatureValidationResult.Unknown, -1, null, null, null);
            }

            // Success carries no caller context: -1 and nulls fill the caller fields.
            return new LoopbackValidationResultAndCallerContext(LoopbackRequestValidationResult.Success, null, null, WebClient.Payloads.Authentication.BinarySignatureValidationResult.Unknown, -1, null, null, null);
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                this.Close();
            }

            this.disposed = true;
        }
        #endregion

        #region protected Methods
        /// <summary>
        /// Creates listener on given host and port
        /// </summary>
        protected virtual HttpListener CreateListener(string host, ushort port)
        {
            return this.CreateListenerWithPrefix($"http://{host}:{port}/");
        }

        /// <summary>
        /// Creates listener on a given prefix
        /// </summary>
        protected HttpListener CreateListenerWithPrefix(string prefix)
        {
            HttpListener httpListener = new HttpListener();
            httpListener.Prefixes.Add(prefix);
            // Set before Start, so the warning logged on a failed Start still names the prefix
            // that was tried.
            this.ListenerPrefix = prefix;
            return httpListener;
        }

        /// <summary>
        /// Closes <see cref="httpListener"/> if non null in a safe manner
        /// </summary>
        protected virtual void CloseListener()
        {
            // ListenerPort 0 and a null prefix mean no listener is held.
            this.httpListener?.Close();
            this.httpListener = null;
            this.ListenerPrefix = null;
            this.ListenerPort = 0;
        }
        #endregion

        #region Private Methods
        private void StartListener()
        {
            bool success = false;

            // In some configurations the connection that transitions to the ready state does not actually work, but when tried again works.
            // This is particularly an issue in IPv6 configurations, where connection to ::1 is tried at same time as connection to 127.0.0.1
            // Starting the listener requires trying multiple times to flush out connections that are not in a good state

            const int TotalTries = 3;
            // Worst case is 3 rounds over 6 ports, i.e. 18 start attempts, with 2 × 167 = 334 ms
            // of sleep between rounds.
            const int RetryBackOffWaitMilliSeconds = 167;

            for (int i = 0; i < TotalTries; i++)
            {
                if (i > 0)
                {
                    // Sleep a bit to increase likelihood of clearing connectivity issues.
                    Thread.Sleep(RetryBackOffWaitMilliSeconds);
                }

                foreach (var possiblePort in PossiblePorts)
                {
                    // Releases the previous attempt's listener before a new one is created for the
                    // next port.
                    this.CloseListener();
                    this.httpListener = this.CreateListener(HostAddress, possiblePort); // Must be created each time due to bug in HttpListener where http.sys leaks ownership, locking a port
                    if (this.httpListener != null)
                    {
                        // Track the port bound for diagnostics
                        this.ListenerPort = possiblePort;

                        try
                        {
                            // HttpListenerException moves on to the next port.
                            // ObjectDisposedException is rethrown and abandons the remaining ports
                            // and rounds.
                            this.httpListener.Start();
                            OktaAuthenticator.Logger.WriteInfoEx($"Loopback Binding listening on {this.ListenerPrefix} in profile {this.accountIdentifier}");
                            success = true;
                            break;
                        }
                        catch (HttpListenerException exception)
                        {
                            OktaAuthenticator.Logger.WriteWarningEx($"Loopback binding failed to listen on {this.ListenerPrefix} in profile {this.accountIdentifier}: {exception.Message}");
                            continue;
                        }
                        catch (ObjectDisposedException exception)
                        {
                            OktaAuthenticator.Logger.WriteErrorEx($"Loopback binding failed to listen on {this.ListenerPrefix} because listener was disposed: {exception.Message}");
                            throw;
                        }
                    }
                }

                // The inner break only leaves the port loop; this one ends the retry rounds.
                if (success)
                {
                    break;
                }

                OktaAuthenticator.Logger.WriteInfoEx($"Failed to start listener after {i + 1} try.");
            }

            if (!success)
            {
                var message = $"Loopback Binding failed to listen on any urls tried {LoggerExtensions.ItemsToSingleString(PossiblePorts)}.";
                OktaAuthenticator.Logger.WriteErrorEx(message);

                // return improper setup if port is not available to receive messages
                throw new OktaBindingException(message, OktaBindingFailureReason.Misconfiguration);
            }

            // Any earlier token source is cancelled first, so requests still bound to it observe
            // cancellation.
            this.EnsureCancelled();
            this.cancellationTokenSource = new CancellationTokenSource();
            this.closing = false;

            // Start waiting for callback for request at this prefix
            this.httpListener.BeginGetContext(
                c => ListenerRequestCallback(c).ConfigureAwait(false), this.httpListener);
        }

        private async Task ListenerRequestCallback(IAsyncResult result)
        {
            // Set by Close and checked before touching the listener, which Close may already have
            // released.
            if (this.closing)
            {
                return;
            }

            if (this.httpListener == null || !this.httpListener.IsListening)
            {
                OktaAuthenticator.Logger.WriteWarningEx("Disregarding request on loopback when listener was not ready.");
                return;
            }

            // The context is ended before re-arming. The next BeginGetContext is issued before
            // this request is processed, so later requests are accepted while this one waits,
            // including through the correlation delay.
            var context = this.httpListener.EndGetContext(result);

            // Schedule for another request
            this.httpListener?.BeginGetContext(
                c => ListenerRequestCallback(c).ConfigureAwait(false), this.httpListener);

            OktaAuthenticator.Logger.WriteInfoEx($"Received request at Url={context.Request.Url} with Method={context.Request.HttpMethod} in profile {this.accountIdentifier}");

            using (var challengeEvent = new LoopbackChallengeEvent(context, this))
            {
                // A null token source yields the default token, meaning Close or EnsureCancelled
                // has run. Returning here still disposes challengeEvent through the using block.
                if ((this.cancellationTokenSource?.Token ?? default) == default)
                {
                    // Race between this callback and Unregister, if we are still listening then log warning other than ignore stale request
                    // otherwise just silently ignore. This is more likely to happen during testing (multiple instances being started and stopped quickly).
                    if (!this.IsCancelled)
                    {
                        OktaAuthenticator.Logger.WriteWarningEx("Cancellation token unexpectedly not set when still listening.");
                    }

                    return;
                }

                await challengeEvent.Initialize(this.cancellationTokenSource.Token).ConfigureAwait(false);

                // Track probe GET and OPTIONS request timestamps for correlation (if needed)
                // but do this before we process these requests to make sure we don't run into race conditions where we have
                // queued up the challenge request after processing and would not be able to note the probe timestamp.
                if (challengeEvent.IsProbeRequest && challengeEvent.IsGetRequest)
                {
                    // Probe GET times and challenge OPTIONS times go to separate queues; each is
                    // matched only against the other kind below.
                    probeGetRequestQueue.Enqueue(DateTimeOffset.Now);
                }

                if (challengeEvent.IsChallengeRequest && challengeEvent.IsOptionsRequest)
                {
                    challengeOptionsRequestQueue.Enqueue(DateTimeOffset.Now);
                }

                // Special case for OPTIONS probe request since its part of every binary validation request and result is not relevant to keep going.
                if (!this.IsCancelled && challengeEvent.IsInitialized)
                {
                    var requestResult = await this.ProcessRequest(challengeEvent).ConfigureAwait(false);
                    challengeEvent.SetResult(requestResult);
                }

                // Remember the time at which we processed first since we want to flush the listener asap
                var processedAt = DateTimeOffset.Now;
                if (!this.IsCancelled)
                {
                    // Either we processed the request, or it's a special request (probe/cors), either way let client know we are done
                    await challengeEvent.FinishRequest().ConfigureAwait(false);
                }

                // If binding was cancelled then no need to go through correlation.
                // If this request failed, no need to go through correlation either.
                // If this is not a probe request (OPTIONS or GET request) then no need to correlate because the OTPTIONS request falls out before validation and so does the probe GET
                // request on a single control request with a correct URI hostname and protocol.
                if (this.IsCancelled || !challengeEvent.Result.IsSuccess || !challengeEvent.IsProbeRequest)
                {
                    return;
                }

                OktaAuthenticator.Logger.WriteDebugEx($"Correlating request");

                // Wait for a little bit of time before attempting to correlate with other probe requests, since it has been observed the OPTIONS request comes in before the GET request.
                await Task.Delay(this.correlationWindowMilliseconds).ConfigureAwait(false);

                DateTimeOffset requestTime = DateTimeOffset.MinValue;
                // An OPTIONS probe is matched against GET timestamps, and a GET probe against
                // OPTIONS timestamps.
                var queueToMatchAgainst = challengeEvent.IsOptionsRequest ? this.probeGetRequestQueue : this.challengeOptionsRequestQueue;

                // Pop out the request times from the queue to see if anyone was within the valid time of the process time of this request.
                do
                {
                } while (requestTime < processedAt && queueToMatchAgainst.TryDequeue(out requestTime));

                // We ran out of probe GET/OPTIONS to match against since we never found one that was less than the process time of this request.
                if (requestTime < processedAt)
                {
                    // No counterpart arrived within the correlation window after processing, so
                    // the connection is treated as dropped.
                    challengeEvent.MarkConnectionTimeout();
                }
            }
        }

        private void Close()
        {
            // Cancellation comes before the listener is closed, so in-flight callbacks see
            // IsCancelled and skip FinishRequest and correlation.
            this.EnsureCancelled();
            this.closing = true;
            this.CloseListener();
        }

        private void EnsureCancelled()
        {
            if (this.cancellationTokenSource != null)
            {
                this.cancellationTokenSource.Cancel();
                // Disposed and cleared so IsCancelled reads true afterwards and a later
                // StartListener creates a fresh source.
                this.cancellationTokenSource.Dispose();
                this.cancellationTokenSource = null;
            }
        }
        #endregion
    }
}
