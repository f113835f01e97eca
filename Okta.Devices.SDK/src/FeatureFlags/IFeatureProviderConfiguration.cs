namespace Okta.Devices.SDK.FeatureFlags
{
    /// <summary>
    /// Feature provide configuration interface that can be used to customize settings
    /// exposed by the Device SDK for certain feature providers. For example, to override
    /// the data refresh interval
    /// </summary>
    public interface IFeatureProviderConfiguration
    {
        /// <summary>
        /// Gets the time interval in hours between each refresh call for Okta configuration
        /// </summary>
        int OktaConfigurationRefreshInterval { get; }

        /// <summary>
        /// Gets the time interval between each refresh call for admin configuration
        /// </summary>
        int AdminConfigurationRefreshInterval { get; }
        
        /// <summary>
        /// Gets the cache duration for the ball in seconds. The number indicates how long the data should be cached for a given instance.
        /// Use -1 to indicate the data is cached indefinitely on a per instance basis, use 0 to skip disable caching for the instance.
        /// </summary>
        int RemoteConfigurationCacheExpiration { get; }

        /// <summary>
        /// Gets the connection string to connect to the remote configuration 
        /// </summary>
        string RemoteConfigurationConnectionString { get; }
        
        /// <summary>
        /// Gets or sets the filter id to leverage when processing the Flags
        /// </summary>
        string RemoteConfigurationFilterId { get; set; }

        /// <summary>
        /// Gets the underlying value of the root key to use when saving into the machine registry.
        /// </summary>
        string OktaRegistryRootKey { get; }
    }
}
