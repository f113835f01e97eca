using Okta.Devices.SDK.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Defines the intended behavior for loading and running plugin signal providers or "integrations" like
    /// SCEP, AMApi, Microsoft Endpoint Manager SCCM provider.
    /// </summary>
    public interface IPluginSignalManager
    {
        /// <summary>
        /// Configuration of the single integration this manager runs.
        /// </summary>
        PluginConfiguration Configuration { get; }

        Task<bool> IsIntegrationAvailable();

        /// <summary>
        /// The challenge request is optional; pass it when the plugin authenticates with the
        /// challenge, whether in the header or the body.
        /// </summary>
        Task<IPluginSignal> CollectPluginSignals(CancellationToken cancellationToken, string deviceChallengeRequest = null);
    }
}
