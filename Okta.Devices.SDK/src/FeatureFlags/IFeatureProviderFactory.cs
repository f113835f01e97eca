namespace Okta.Devices.SDK.FeatureFlags
{
    /// <summary>
    /// Factory interface exposed by the device sdk to create specific instance of feature providers
    /// Can be used to inject instances of feature providers.
    /// </summary>
    /// <remarks>t
    /// The underlying feature provider returns the instance of the providre requested by the core sdk
    /// to run any asynchronous operation without any trouble. If the provider is implementing functionality
    /// leveraging the synchronous APIs, they should ensure the results of these operation to a background thread.
    /// </remarks>
    public interface IFeatureProviderFactory
    {
        /// <summary>
        /// Create feature provider using the feature provider type specified.
        /// </summary>
        /// <param name="featureProviderType">Feature provider type</param>
        /// <returns>Provider instance</returns>
        IFeatureProvider CreateFeatureProvider(FeatureProviderTypes featureProviderType);
    }
}
