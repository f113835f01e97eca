/*
 * Shared base for feature providers: it keeps the provider's priority, gives default
 * initialization, and turns a raw provider value into a typed FeatureValue. Subclasses implement
 * ReadFeatureValueAsync and usually build their results through CreateFeatureValue, so each value
 * carries the priority that was set on this provider.
 */
namespace Okta.Devices.SDK.FeatureFlags
{
    using System;
    using System.Globalization;
    using System.Threading;
    using System.Threading.Tasks;

    using Okta.Devices.SDK.WebClient;

    /// <summary>
    /// Base class for Feature providers
    /// </summary>
    public abstract class FeatureProviderBase : IFeatureProvider
    {
        private FeatureProviderPriority priority;

        public FeatureProviderPriority Priority => priority;

        /// <summary>
        /// Resolved from the service locator on every access rather than cached, so the service
        /// must be registered before a subclass first uses it.
        /// </summary>
        internal IStorageManager StorageManager => OktaAuthenticator.GetService<IStorageManager>();

        internal IOktaWebClient WebClient => OktaAuthenticator.GetService<IOktaWebClient>();

        public void SetPriority(FeatureProviderPriority priority)
        {
            this.priority = priority;
        }

        /// <summary>
        /// Completes at once with true; providers that need loading, such as the Okta configuration
        /// provider, override this.
        /// </summary>
        public virtual Task<bool> InitAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(true);
        }
        public FeatureValue<T> CreateFeatureValue<T>(string featureId, object providerValue)
        {
            OktaAuthenticator.Logger.WriteInfo($"Provider {this.GetType().Name}", $"Feature identifier {featureId} is read with value {providerValue}");
            // Convert.ChangeType with the invariant culture does the cast, so a stored bool read
            // as int becomes 1; a value that cannot convert throws here.
            return new FeatureValue<T>(priority, featureId, (T)Convert.ChangeType(providerValue, typeof(T), CultureInfo.InvariantCulture));
        }

        public abstract Task<FeatureValue<T>> ReadFeatureValueAsync<T>(string featureId, T defaultValue, IFeatureEvaluator featureEvaluator = null);
    }
}
