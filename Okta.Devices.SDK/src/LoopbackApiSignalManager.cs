/*
 * Collects device signals from a local agent over HTTP and accepts only a loopback address for
 * that agent. The constructor validates the plugin configuration and stores the raw address, but
 * parses it later in a lazily run check. IsIntegrationAvailable triggers that check, which assigns
 * the target Uri and clears a validity flag on failure. CollectPluginSignals calls availability
 * first, builds a GET or POST depending on the authentication type, and turns each failure into an
 * error signal instead of throwing. Exceptions for which IsCritical is true still propagate.
 */
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Serialization;
using Okta.Devices.SDK.Signals.Integrations;
using Okta.Devices.SDK.WebClient;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Signals coming from Okta Native Agent.
    /// </summary>
    public class LoopbackApiSignalManager : CachePluginSignalManager, IDisposable
    {
        private readonly IOktaWebClient webClient;
        /// <summary>
        /// Wraps CheckCanInitialize so the address is parsed and checked once per instance. The
        /// result is cached, so later calls never re-read the address.
        /// </summary>
        private readonly Lazy<bool> lazyIsAvailable;
        private readonly PluginAuthenticationType pluginAuthenticationType;
        private readonly string configurationLocation;
        /// <summary>
        /// Null until CheckCanInitialize assigns it through the out parameter of Uri.TryCreate.
        /// </summary>
        private Uri location;
        private bool disposed;
        /// <summary>
        /// Starts true and is set false by CheckCanInitialize when the address is rejected.
        /// IsIntegrationAvailable can then return false before consulting the provider check.
        /// </summary>
        private bool validAndLookbackApi = true;


        /// <summary>
        /// Initializes a new instance of an <see cref="LoopbackApiSignalManager"/> for reading signals from Okta Native describe in <paramref name="pluginConfiguration"/>
        /// </summary>
        /// <param name="pluginConfiguration">Plugin configuration</param>
        /// <param name="webClient">The Okta web client to use when sending requests to the agent.</param>
        public LoopbackApiSignalManager(PluginConfiguration pluginConfiguration, IOktaWebClient webClient) : base(pluginConfiguration)
        {
            webClient.EnsureNotNull(nameof(webClient));

            pluginConfiguration.EnsureValue(
                x => x.Type == PluginIntegrationType.LoopbackApi,
                nameof(pluginConfiguration));
            pluginConfiguration.Location.EnsureNotNullOrEmpty("LoopBackApi Agent Address");
            configurationLocation = pluginConfiguration.Location;
            pluginAuthenticationType = pluginConfiguration.AuthenticationType;
            // Parsing is deferred here, so an invalid address does not make the constructor throw.
            // It is only reported when availability is first checked.
            lazyIsAvailable = new Lazy<bool>(CheckCanInitialize);

            this.webClient = webClient;
        }

        /// <summary>
        /// Gets a collection of <see cref="IPluginSignal"/> over the loopabck api.
        /// </summary>
        /// <param name="cancellationToken">Cancellation Token</param>
        /// <param name="deviceChallengeRequest">If sending <paramref name="deviceChallengeRequest"/> to okta native agent</param>
        /// <returns>The <see cref="IPluginSignal"/></returns>
        public override async Task<IPluginSignal> CollectPluginSignals(CancellationToken cancellationToken, string deviceChallengeRequest)
        {
            // Must run before the request is built, because this call is what assigns location
            // through the lazy check.
            if (!await IsIntegrationAvailable().ConfigureAwait(false))
            {
                return PluginSignal.CreateError(Configuration, IntegrationErrorCodes.UnexpectedError, "Collection Manager is not available");
            }

            HttpResponseMessage response = null;

            // An empty challenge is rejected for every authentication type, including ones that
            // never send it.
            if (string.IsNullOrEmpty(deviceChallengeRequest))
            {
                return PluginSignal.CreateError(Configuration, IntegrationErrorCodes.UnexpectedError, "Invalid Device Challenge request");
            }

            // Cancellation is checked only here, before any request is built.
            if (cancellationToken.IsCancellationRequested)
            {
                OktaAuthenticator.Logger.WriteWarningEx("Signal collection aborted due to time out.");
                return PluginSignal.CreateError(Configuration, IntegrationErrorCodes.Timeout, "Did not collect any signals");
            }

            StringContent data = null;
            HttpRequestMessage httpRequest = null;

            try
            {
                // The challenge travels as a header token for Header authentication and as the
                // request body for Body authentication. With None it is not sent.
                IDeviceToken token = pluginAuthenticationType == PluginAuthenticationType.Header ? 
                    new OktaAccessToken(deviceChallengeRequest) : null;
                // With Body, the challenge is POSTed as plain string content. With Header or None,
                // a GET is sent with no body.
                if (pluginAuthenticationType == PluginAuthenticationType.Body)
                {
                    data = new StringContent(deviceChallengeRequest);
                    httpRequest = new HttpRequestMessage(HttpMethod.Post, location) { Content = data };
                }
                else
                {
                    httpRequest = new HttpRequestMessage(HttpMethod.Get, location);
                }
                // The token is null unless authentication is Header.
                response = await webClient.SendMessageAsync(httpRequest, token).ConfigureAwait(false);
                string serializedSignal = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // Whitespace-only content is treated the same as no content.
                if (string.IsNullOrWhiteSpace(serializedSignal))
                {
                    OktaAuthenticator.Logger.WriteWarningEx($"Server returned no content for integration {this.Configuration.Name}.");
                    return PluginSignal.CreateError(Configuration, IntegrationErrorCodes.NoSignalSent, "Empty signal.");
                }

                // Non-empty content is passed on unparsed. Interpreting it is left to
                // PluginSignal.Create.
                return PluginSignal.Create(Configuration, serializedSignal);
            }
            catch (OktaWebException owe)
            {
                // The HTTP status code becomes the error message text of the returned signal.
                OktaAuthenticator.Logger.WriteWarningEx($"Server returned status {owe.StatusCode} for integration {this.Configuration.Name}.");
                return PluginSignal.CreateError(Configuration, IntegrationErrorCodes.HttpError, owe.StatusCode.ToString());
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports request timeouts as TaskCanceledException, so this case is
                // mapped to the Timeout code.
                OktaAuthenticator.Logger.WriteWarningEx($"Signal collection aborted due to http request timeout to {location}.");
                return PluginSignal.CreateError(Configuration, IntegrationErrorCodes.Timeout, "Did not collect any signals");
            }
            catch (Exception e) when (!e.IsCritical())
            {
                OktaAuthenticator.Logger.WriteWarningEx($"Signal collection aborted due to unexpected error: {e.Message}");
                return PluginSignal.CreateError(Configuration, IntegrationErrorCodes.UnexpectedError, "Did not collect any signals");
            }
            finally
            {
                // Any of these may still be null if an earlier step threw, hence the
                // null-conditional calls.
                data?.Dispose();
                httpRequest?.Dispose();
                response?.Dispose();
            }
        }

        /// <summary>
        /// Check if the integration is available to be used
        /// </summary>
        public override async Task<bool> IsIntegrationAvailable()
        {
            if (!validAndLookbackApi)
            {
                return false;
            }

            // If this returns false, the lazy address check is not evaluated and location stays
            // unassigned.
            if (!CheckIntegrationProviderAvailability())
            {
                return false;
            }

            return lazyIsAvailable.Value;
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <param name="disposing">Whether or not to dispose.</param>
        /// <inheritdoc cref="IDisposable"/>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls are no-ops. Disposal only records the flag and leaves the injected
            // web client alone.
            if (disposed)
            {
                return;
            }

            disposed = true;
        }

        private bool CheckCanInitialize()
        {
            if (!Uri.TryCreate(configurationLocation, UriKind.Absolute, out location))
            {
                validAndLookbackApi = false;
                OktaAuthenticator.Logger.WriteWarningEx($"LoopBackApi Agent Address {configurationLocation} is not a valid absolute Uri.");
                return false;
            }

            if (!location.IsLoopback)
            {
                validAndLookbackApi = false;
                OktaAuthenticator.Logger.WriteWarningEx($"LoopBackApi Agent Address {configurationLocation} is not a loopback address.");
                return false;
            }

            return true;
        }
    }
}
