using Okta.Devices.SDK.Authenticator.Integrations;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Serialization;
using Okta.Devices.SDK.WebClient;

namespace Okta.Devices.SDK.Signals.Integrations
{
    /// <summary>
    /// The <see cref="IPluginManagerProvider"/> used by the core library.
    /// </summary>
    public class CorePluginManagerProvider : IPluginManagerProvider
    {
        private readonly IOktaWebClient webClient;
        private readonly IAuthenticatorPluginConfiguration configuration;

        /// <summary>
        /// Initializes a new instance of the <see cref="CorePluginManagerProvider"/> class.
        /// </summary>
        /// <param name="webClient">The web client</param>
        /// <param name="configuration">The plugin configuration</param>
        public CorePluginManagerProvider(IOktaWebClient webClient, IAuthenticatorPluginConfiguration configuration)
        {
            this.webClient = webClient;
            this.configuration = configuration;
        }

        /// <summary>
        /// Gets the plugin manager for the given plugin configuration. The plugin configuration may be for an
        /// executable that can be invoked directly, or an API that can be called to return device signals.
        /// </summary>
        /// <param name="pluginConfiguration">plugin configuration</param>
        /// <param name="manager">plugin manager if successful</param>
        /// <returns>true if we're able to create a plugin manager for the given config; false otherwise</returns>
        public bool TryGetPluginManager(PluginConfiguration pluginConfiguration, out IPluginSignalManager manager)
        {
            // A null configuration fails without producing a manager, unlike the unhandled-type
            // branch below.
            if (pluginConfiguration == null)
            {
                manager = null;
                return false;
            }

            // Attempt to get the signal manager provided by the overloaded class
            manager = this.TryGetAdditionalPluginManager(pluginConfiguration);

            // If the overloaded class returned null attempt to get the signal manager using the core library
            if (manager != null)
            {
                return true;
            }
            else if (pluginConfiguration.Type == PluginIntegrationType.File)
            {
                // The freshness requirement comes from the provider-wide configuration, not from
                // the individual plugin configuration.
                manager = new SignedFileSignalManager(pluginConfiguration, this.configuration.RequireFreshSignal);
                return true;
            }
            else if (pluginConfiguration.Type == PluginIntegrationType.LoopbackApi)
            {
                manager = new LoopbackApiSignalManager(pluginConfiguration, this.webClient);
                return true;
            }
            else
            {
                // Returns false but still hands back a non-null manager that carries an error
                // code, so callers that ignore the return value get an error-reporting manager
                // instead of null.
                manager = new InvalidIntegrationSignalManager(pluginConfiguration, (int)IntegrationErrorCodes.NotImplemented, "Integration not handled by client");

                OktaAuthenticator.Logger.WriteInfoEx($"Integration config type {pluginConfiguration.Type}[{pluginConfiguration.Name}] not handled by client");
                return false;
            }
        }

        /// <summary>
        /// See <see cref="TryGetPluginManager(Okta.Devices.SDK.Serialization.PluginConfiguration, out IPluginSignalManager)"/>.
        /// Optional logic for extending integrations.
        /// </summary>
        /// <param name="pluginConfiguration">The plug-in configuration</param>
        /// <returns>null if the plugin type is not recognized/known by the delegate</returns>
        protected virtual IPluginSignalManager TryGetAdditionalPluginManager(PluginConfiguration pluginConfiguration)
        {
            // Returning null means "not handled here" and lets the core types apply.
            return null;
        }
    }
}
