using Okta.Devices.SDK.Serialization;

namespace Okta.Devices.SDK.Signals.Integrations
{
    /// <summary>
    /// Provides the signal manager able to handle a plugin integration.
    /// </summary>
    public interface IPluginManagerProvider
    {
        /// <summary>
        /// Try to get the plugin signal manager for the supplied plugin configuration.
        /// </summary>
        /// <param name="pluginConfiguration">Plugin configuration</param>
        /// <param name="manager">Plugin signal manager, if found</param>
        /// <returns>True if a manager was found, false otherwise.</returns>
        bool TryGetPluginManager(PluginConfiguration pluginConfiguration, out IPluginSignalManager manager);
    }
}
