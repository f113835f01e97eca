using System.Threading;
using System.Threading.Tasks;

namespace Okta.Devices.SDK.FeatureFlags
{
    /// <summary>
    /// Interface representing the feature provider
    /// </summary>
    public interface IFeatureProvider
    {
        /// <summary>
        /// Gets the current feature provider priority value
        /// </summary>
        FeatureProviderPriority Priority { get; }

        /// <summary>
        /// Set feature provider priority
        /// </summary>
        /// <param name="priority">Feature provider priority value</param>
        void SetPriority(FeatureProviderPriority priority);

        /// <summary>
        /// Initializes the underlying provider 
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if the provider was initialized, false otherwise.</returns>
        Task<bool> InitAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Read feature value for the specified feature flag
        /// </summary>
        /// <param name="featureId">Unique id for the key</param>
        /// <param name="defaultValue">Default value to return when the supplied key is not found</param>
        /// <param name="featureEvaluator">Optional evaluator to evaluate the feature value</param>
        /// <typeparam name="T">Type of the expected return value</typeparam>
        /// <returns>Feature flag or default provided for the specified feature</returns>
        Task<FeatureValue<T>> ReadFeatureValueAsync<T>(string featureId, T defaultValue, IFeatureEvaluator featureEvaluator = null);
    }
}
