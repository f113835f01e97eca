using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Okta.Devices.SDK.Authenticator.Integrations;
using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK.Signals.Integrations
{
    /// <summary>
    /// This class returns null, or does nothing. Do not use in a production environment without overloading these methods.
    /// See <seealso cref="IPluginSignalManagerFactory"/>.
    /// </summary>
    public class DefaultPluginSignalManagerFactory : IPluginSignalManagerFactory
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultPluginSignalManagerFactory"/> class.
        /// </summary>
        /// <param name="configuration">The configuration settings.</param>
        public DefaultPluginSignalManagerFactory(IAuthenticatorPluginConfiguration configuration)
        {
            // Kept only for derived classes. None of the default methods read it.
            this.Configuration = configuration;
        }

        /// <summary>
        /// Gets the authenticator plug-in configuration.
        /// </summary>
        public IAuthenticatorPluginConfiguration Configuration { get; }

        /// <summary>
        /// No implementation required
        /// </summary>
        /// <param name="integrations">The integration names.</param>
        /// <param name="deviceChallengeRequest">The device challenge request string (e.g. 'v0.Asdf...'). If the challenge exists and the integration is authenticator bound, it will be passed as an argument to the plugin driver.</param>
        /// <returns>We return nothing</returns>
        public Task<IEnumerable<IPluginSignal>> CollectIntegrationSignals(IEnumerable<string> integrations, string deviceChallengeRequest = null)
        {
            // An empty sequence, never null, so callers can enumerate the result without checking.
            return Task.FromResult(Enumerable.Empty<IPluginSignal>());
        }

        /// <summary>
        /// No implementation required
        /// </summary>
        /// <param name="integrationName">The integration name</param>
        /// <returns>We return nothing</returns>
        public Task<IPluginSignalManager> GetManager(string integrationName)
        {
            // Callers must handle a null manager, since this default never produces one.
            return Task.FromResult<IPluginSignalManager>(null);
        }

        /// <summary>
        /// Not implemented. Always return not available
        /// </summary>
        /// <param name="integrationName">The integration name</param>
        /// <returns>The false value</returns>
        public Task<bool> IsManagerAvailable(string integrationName)
        {
            // Reporting unavailable keeps callers from requesting a manager that would be null.
            return Task.FromResult(false);
        }
    }
}
