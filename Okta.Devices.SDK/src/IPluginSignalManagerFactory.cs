/*
 * Shares one plugin configuration, checks whether a named integration has a manager and fetches
 * it, or collects signals from several named integrations against one challenge request in one
 * call.
 */
using Okta.Devices.SDK.Authenticator.Integrations;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Okta.Devices.SDK
{
    public interface IPluginSignalManagerFactory
    {
        IAuthenticatorPluginConfiguration Configuration { get; }

        Task<bool> IsManagerAvailable(string integrationName);

        Task<IPluginSignalManager> GetManager(string integrationName);

        Task<IEnumerable<IPluginSignal>> CollectIntegrationSignals(IEnumerable<string> integrations, string deviceChallengeRequest);
    }
}
