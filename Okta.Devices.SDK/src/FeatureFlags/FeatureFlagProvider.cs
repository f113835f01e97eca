/*
 * Holds three settable values that pair a feature identifier with the provider type and the
 * optional evaluator used when that feature's value is read.
 */
namespace Okta.Devices.SDK.FeatureFlags
{
    public class FeatureFlagProvider
    {
        public FeatureFlagProvider(string featureId, FeatureProviderTypes featureProviderType, IFeatureEvaluator featureEvaluator)
        {
            FeatureId = featureId;
            FeatureProviderType = featureProviderType;
            FeatureEvaluator = featureEvaluator;
        }

        public string FeatureId { get; set; }

        public FeatureProviderTypes FeatureProviderType { get; set; }

        public IFeatureEvaluator FeatureEvaluator { get; set; }
    }
}
