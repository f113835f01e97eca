namespace Okta.Devices.SDK.FeatureFlags
{
    /// <summary>
    /// The default implementation of the feature provider factory.
    /// </summary>
    public class DefaultFeatureProviderFactory : IFeatureProviderFactory
    {
        private readonly IFeatureProviderConfiguration featureProviderConfiguration;

        /// <summary>
        /// Holds the configuration that is passed to every provider this factory creates.
        /// </summary>
        public DefaultFeatureProviderFactory(IFeatureProviderConfiguration featureProviderConfiguration)
        {
            this.featureProviderConfiguration = featureProviderConfiguration;
        }

        /// <summary>
        /// Providers to provide the feature toggling value.
        /// This method should create feature toggling provider and return the same to caller.
        /// </summary>
        /// <param name="featureProviderType">Type of the feature provider.</param>
        public IFeatureProvider CreateFeatureProvider(FeatureProviderTypes featureProviderType)
        {
            // Only the OktaConfiguration type has a provider; every other type returns null, so
            // callers must check the result.
            if (featureProviderType == FeatureProviderTypes.OktaConfiguration)
            {
                return new OktaConfigurationFeatureProvider(featureProviderConfiguration);
            }

            // Other provider types are not supported.
            return null;
        }
    }
}
