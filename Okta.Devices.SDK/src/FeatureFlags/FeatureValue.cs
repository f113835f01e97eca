/*
 * Immutable result of a feature lookup: the value, the identifier it was found under and the
 * priority of the provider that produced it.
 */
namespace Okta.Devices.SDK.FeatureFlags
{
    /// <summary>
    /// Represents the feature value
    /// </summary>
    /// <typeparam name="T">Type of the feature value</typeparam>
    public class FeatureValue<T>
    {
        public FeatureValue(FeatureProviderPriority priority, string featureId, T value)
        {
            Priority = priority;
            FeatureId = featureId;
            Value = value;
        }

        public FeatureProviderPriority Priority { get; private set; }

        public string FeatureId { get; private set; }

        public T Value { get; private set; }

        /// <summary>
        /// False when the identifier is null or empty, which is how providers mark a returned
        /// default rather than a found value.
        /// </summary>
        public bool FeatureFound => string.IsNullOrEmpty(FeatureId) == false;
    }
}
