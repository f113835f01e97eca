using System.Collections.Generic;
using System.Linq;
using Okta.Devices.SDK.FeatureFlags;

namespace Okta.Devices.SDK.Extensions
{
    /// <summary>
    /// Contains extenstions to the <see cref="FeatureFlagProvider"/>.
    /// </summary>
    public static class FeatureFlagProviderExtentions
    {
        /// <summary>
        /// Checks if featureFlagProviders contain specified featureProviderType
        /// </summary>
        /// <param name="featureFlagProviders">A collection of <see cref="FeatureFlagProvider"/>.</param>
        /// <param name="featureProviderType">The provider type to check for.</param>
        /// <returns>True if contains otherwise false.</returns>
        public static bool ContainsProviderType(this IList<FeatureFlagProvider> featureFlagProviders, FeatureProviderTypes featureProviderType)
        {
            ValidationExtensions.EnsureNotNull(featureFlagProviders, nameof(featureFlagProviders));

            // A provider registered as All satisfies a request for any type.
            return featureFlagProviders.Any(featureFlagProvider => featureFlagProvider.FeatureProviderType == featureProviderType ||
                            featureFlagProvider.FeatureProviderType == FeatureProviderTypes.All);
        }

        /// <summary>
        /// Retunrs <see cref="FeatureFlagProvider"/> based on the specified featureProviderType.
        /// </summary>
        /// <param name="featureFlagProviders">A collection of <see cref="FeatureFlagProvider"/>.</param>
        /// <param name="featureProviderType">The provider type to check for.</param>
        /// <returns>The <see cref="FeatureFlagProvider"/>.</returns>
        public static FeatureFlagProvider GetFlagProviderByType(this IList<FeatureFlagProvider> featureFlagProviders, FeatureProviderTypes featureProviderType)
        {
            ValidationExtensions.EnsureNotNull(featureFlagProviders, nameof(featureFlagProviders));

            // The first match in list order is returned, whether it is an exact type or All, so
            // provider order decides the choice; null is returned when nothing matches.
            return featureFlagProviders.FirstOrDefault(featureFlagProvider => featureFlagProvider.FeatureProviderType == featureProviderType ||
                            featureFlagProvider.FeatureProviderType == FeatureProviderTypes.All);
        }

        /// <summary>
        /// Returns a list of <see cref="FeatureProviderTypes"/> for all types except All,
        /// Or a list containing only the specified Provider Type 
        /// </summary>
        /// <param name="featureProviderType">The provider type to use as reference.</param>
        /// <returns>The <see cref="FeatureProviderTypes"/> enumerable.</returns>
        public static IEnumerable<FeatureProviderTypes> ToList(this FeatureProviderTypes featureProviderType)
        {
            // All expands to every other enum value, so callers never receive All itself.
            return featureProviderType != FeatureProviderTypes.All 
                ? Enumerable.Repeat(featureProviderType, 1)
                : from FeatureProviderTypes fp in System.Enum.GetValues(typeof(FeatureProviderTypes))
                   where fp != FeatureProviderTypes.All
                   select fp;
        }
    }
}
