using System.Threading;
using System.Threading.Tasks;

using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Serialization;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Abstracted class for holding plugin signals.
    /// </summary>
    public abstract class BasePluginSignalManager : IPluginSignalManager
    {
        /// <summary>
        /// A null configuration is rejected before the manager is built, so Configuration is never
        /// null.
        /// </summary>
        protected BasePluginSignalManager(PluginConfiguration configuration)
        {
            configuration.EnsureNotNull(nameof(configuration));
            this.Configuration = configuration;
        }

        /// <summary>
        /// Configuration for the plugin credential signal collector
        /// </summary>
        public PluginConfiguration Configuration { get; }

        /// <inheritdoc />
        public abstract Task<IPluginSignal> CollectPluginSignals(CancellationToken cancellationToken, string deviceChallengeRequest = null);

        /// <inheritdoc />
        public abstract Task<bool> IsIntegrationAvailable();
    }
}
