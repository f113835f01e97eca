/*
 * Carries refresh intervals, cache expiry, a remote connection string and a registry root for
 * feature providers. The public constructor fills in defaults; subclasses use the protected
 * constructor to supply their own values. The Okta configuration provider reads
 * OktaConfigurationRefreshInterval as a number of hours.
 */
namespace Okta.Devices.SDK.FeatureFlags
{
    /// <summary>
    /// Represents Feature Provider Configuration
    /// </summary>
    public class FeatureProviderConfiguration : IFeatureProviderConfiguration
    {
        /// <summary>
        /// Read as hours by the Okta configuration provider, so its cache refreshes once a day by
        /// default.
        /// </summary>
        private const int DefaultOktaConfigurationRefreshInterval = 24;
        private const int DefaultRemoteConfigurationCacheExpiration = 15;
        private const int DefaultAdminConfigurationRefreshInterval = 2;
        private const string DefaultOktaRegistryRoot = @"Software\Okta\Okta Verify\";

        /// <summary>
        /// Defaults give an empty remote connection string, not null.
        /// </summary>
        public FeatureProviderConfiguration() : this(
            DefaultOktaConfigurationRefreshInterval,
            DefaultAdminConfigurationRefreshInterval,
            DefaultRemoteConfigurationCacheExpiration,
            string.Empty,
            DefaultOktaRegistryRoot)
        {
        }

        protected FeatureProviderConfiguration(
            int oktaConfigurationRefreshInterval,
            int adminConfigurationRefreshInterval,
            int remoteConfigurationCacheExpiration,
            string remoteConfigurationConnectionString,
            string oktaRegistryRootKey)
        {
            this.OktaConfigurationRefreshInterval = oktaConfigurationRefreshInterval;
            this.AdminConfigurationRefreshInterval = adminConfigurationRefreshInterval;
            this.RemoteConfigurationCacheExpiration = remoteConfigurationCacheExpiration;
            this.RemoteConfigurationConnectionString = remoteConfigurationConnectionString;
            OktaRegistryRootKey = oktaRegistryRootKey;
        }

        public int OktaConfigurationRefreshInterval { get; protected set; }

        public int AdminConfigurationRefreshInterval { get; protected set; }

        public int RemoteConfigurationCacheExpiration { get; protected set; }

        public string RemoteConfigurationConnectionString { get; protected set; }

        /// <summary>
        /// Not set by either constructor and has a public setter, so it stays null until a caller
        /// assigns it.
        /// </summary>
        public string RemoteConfigurationFilterId { get; set; }

        public string OktaRegistryRootKey { get; protected set; }
    }
}
