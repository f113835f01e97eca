/*
 * Extends the core plugin manager lookup with one Windows-specific case. A native plugin
 * configuration for the Windows Security Center gets a WscSignalManager, and every other
 * configuration is handed back to the base provider.
 */
namespace Okta.Devices.SDK.Windows.Signals.Integrations
{
    using System;
    using Okta.Devices.SDK.Authenticator.Integrations;
    using Okta.Devices.SDK.Signals.Integrations;
    using Okta.Devices.SDK.Serialization;
    using Okta.Devices.SDK.WebClient;
    using Okta.Devices.SDK.Extensions;

    /// <inheritdoc cref="CorePluginManagerProvider"/>
    public class WindowsPluginManagerProvider : CorePluginManagerProvider
    {
        /// <inheritdoc cref="CorePluginManagerProvider(IOktaWebClient, IAuthenticatorPluginConfiguration)"/>
#pragma warning disable CA1062
        public WindowsPluginManagerProvider(IOktaWebClient webClient, IAuthenticatorPluginConfiguration configuration)
            : base(webClient, configuration)
        {
        }

        /// <inheritdoc/>
        protected override IPluginSignalManager TryGetAdditionalPluginManager(PluginConfiguration pluginConfiguration)
        {
            // The name comparison is ordinal and ignores case; a null configuration, a non-native
            // type or any other name falls through to the base lookup.
            if (pluginConfiguration != null && pluginConfiguration.Type == PluginIntegrationType.Native && pluginConfiguration.Name.Equals("com.okta.windowsSecurityCenter", StringComparison.OrdinalIgnoreCase))
            {
                // A new WindowsSecurityCenterManager is created on each match rather than shared
                // between managers.
                return new WscSignalManager(pluginConfiguration,new WindowsSecurityCenterManager());
            }

            return base.TryGetAdditionalPluginManager(pluginConfiguration);
        }
    }
}
