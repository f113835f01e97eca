using System.Collections.Generic;
using System.Threading.Tasks;

namespace Okta.Devices.SDK.FeatureFlags
{
    /// <summary>
    /// Interface definition for the device feature manager.
    /// </summary>
    public interface IDeviceFeatureManager
    {
        /// <summary>
        /// Gets the instance of the feature provider that has been injected into the SDK
        /// </summary>
        /// <param name="featureProviderType">Feature provider type</param>
        IFeatureProvider this[FeatureProviderTypes featureProviderType] { get; }

        /// <summary>
        /// Get feature flag value for the supplied feature flag list
        /// </summary>
        /// <param name="featureflagProviders">List of feature providers to check</param>
        /// <param name="defaultValue">Default value to return</param>
        /// <returns>Feature flag value</returns>
        Task<bool> IsFeatureEnabledAsync(IList<FeatureFlagProvider> featureflagProviders, bool defaultValue);

        /// <summary>
        /// Get feature configuration for the supplied feature flag list
        /// </summary>
        /// <param name="featureFlagProvider">List of feature providers to check</param>
        /// <param name="defaultValue">Default value to return</param>
        /// <returns>Feature configuration value.</returns>
        /// <typeparam name="T">Value of type T</typeparam>
        Task<T> GetFeatureValueAsync<T>(FeatureFlagProvider featureFlagProvider, T defaultValue);

        /// <summary>
        /// Set feature provider priority
        /// </summary>
        /// <param name="featureProviderType">Feature provide type</param>
        /// <param name="priority">Feature provider priority value</param>
        void SetFeatureProviderPriority(FeatureProviderTypes featureProviderType, FeatureProviderPriority priority);
    }
}
