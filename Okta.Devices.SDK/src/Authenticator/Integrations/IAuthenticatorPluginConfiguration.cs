/*
 * Plugin settings: the folder plugins load from, whether signals must be fresh, and integer
 * collection-timeout and reinitialization-interval values.
 */
using Okta.Devices.SDK.Serialization;
using Okta.Devices.SDK.WebClient.Payloads;

namespace Okta.Devices.SDK.Authenticator.Integrations
{
    public interface IAuthenticatorPluginConfiguration
    {
        string PluginDirectory { get; }

        bool RequireFreshSignal { get; }

        int SignalCollectionTimeout { get; }

        int ReinitializationInterval { get; }
    }
}
