/*
 * Resolves feature flag values by lazily creating providers from a factory, initializing them and
 * caching them by provider type. Each read first makes sure the needed providers exist, then asks
 * the cached provider for the value. Any non-critical exception is logged, and the caller's
 * default is returned instead. Boolean evaluation across several providers ranks them by priority
 * and lets the highest-ranked group that actually finds the feature decide. Disposing cancels the
 * token that every provider's InitAsync received.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK.FeatureFlags
{
    /// <summary>
    /// FeatureFlags Manager class is responsible for managing the feature flags. It is responsible for
    /// reading the values for the corresponding feature flags.
    /// </summary>
    public sealed class DeviceFeatureManager : IDeviceFeatureManager, IDisposable
    {
        /// <summary>
        /// Shared by every provider's InitAsync call, so cancelling it on dispose stops
        /// initializations still in progress.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Cache of initialized providers. An entry is added only after its InitAsync has
        /// completed, so readers never get a half-initialized provider from here.
        /// </summary>
        private readonly ConcurrentDictionary<FeatureProviderTypes, IFeatureProvider> featureProviders;
        private readonly IFeatureProviderFactory featureProviderFactory;
        private bool disposed;

        /// <summary>
        /// Constructs the FeatureManager with the FeatureProvider
        /// </summary>
        /// <param name="featureProviderFactory">Feature provider factory</param>
        public DeviceFeatureManager(IFeatureProviderFactory featureProviderFactory)
        {
            // Fails fast at construction, so later lazy provider creation can rely on the factory
            // being present.
            featureProviderFactory.EnsureNotNull(nameof(featureProviderFactory));
            this.featureProviderFactory = featureProviderFactory;
            featureProviders = new ConcurrentDictionary<FeatureProviderTypes, IFeatureProvider>();
        }

        /// <summary>
        /// Gets the feature provider.
        /// </summary>
        /// <param name="featureProviderType">Type of the feature provider.</param>
        public IFeatureProvider this[FeatureProviderTypes featureProviderType] => featureProviders[featureProviderType];

        /// <summary>
        /// Fetches the feature value with the evaluator
        /// </summary>
        /// <param name="featureflagProviders">Provider types to check</param>
        /// <param name="defaultValue">The default value to return in case <paramref name="featureflagProviders"/> is not found or is empty</param>
        public async Task<bool> IsFeatureEnabledAsync(IList<FeatureFlagProvider> featureflagProviders, bool defaultValue)
        {
            featureflagProviders.EnsureNotNull(nameof(featureflagProviders));
            return await EvaluateFeatureValueAsync(featureflagProviders, defaultValue).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the feature value without evaluation
        /// </summary>
        /// <typeparam name="T">Type of feature value</typeparam>
        /// <param name="featureFlagProvider">The feature provider details - <see cref="FeatureFlagProvider" /></param>
        /// <param name="defaultValue">The default value to return in case we are not able to fetch the value from feature flag</param>
        public async Task<T> GetFeatureValueAsync<T>(FeatureFlagProvider featureFlagProvider, T defaultValue)
        {
            featureFlagProvider.EnsureNotNull(nameof(featureFlagProvider));
            try
            {
                await EnsureFeatureProviderInitializedAsync(featureFlagProvider).ConfigureAwait(false);
                // Lookup can still miss, for example when initialization threw before TryAdd; in
                // that case the method falls through to the default.
                if (featureProviders.TryGetValue(featureFlagProvider.FeatureProviderType, out var featureProvider))
                {
                    var featureValue = await featureProvider.ReadFeatureValueAsync(featureFlagProvider.FeatureId, defaultValue, featureFlagProvider.FeatureEvaluator).ConfigureAwait(false);
                    return featureValue.Value;
                }
            }
            catch (Exception e) when (!e.IsCritical())
            {
                // Logged rather than rethrown, so a broken provider degrades to defaultValue
                // instead of failing the caller.
                OktaAuthenticator.Logger.WriteErrorEx($"Error occurred while reading the feature {featureFlagProvider.FeatureId} value, exception - {e.Message}");
            }

            return defaultValue;
        }

        /// <summary>
        /// Sets the priority of the feature provider
        /// </summary>
        /// <param name="featureProviderType">The feature provider type - <see cref="FeatureProviderTypes" /></param>
        /// <param name="priority">The feature provider priority - <see cref="FeatureProviderPriority" /></param>
        public void SetFeatureProviderPriority(FeatureProviderTypes featureProviderType, FeatureProviderPriority priority)
        {
            // Blocks on the async initialization. Running it through Task.Run keeps its
            // continuations off the caller's synchronization context.
            Task.Run(() => EnsureFeatureProviderInitializedAsync(featureProviderType)).GetAwaiter().GetResult();

            // Priority changes only affect providers already in the cache, which the line above
            // has just ensured.
            if (featureProviders.TryGetValue(featureProviderType, out var featureProvider))
            {
                featureProvider.SetPriority(priority);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns the AND of all found values from the highest-priority group that reports the
        /// feature. Example: group High has A (found, true) and B (found, false), so the result is
        /// false. If neither A nor B finds the feature, the next lower group is tried. If no group
        /// finds it, defaultValue is returned.
        /// </summary>
        private async Task<bool> EvaluateFeatureValueAsync(IList<FeatureFlagProvider> featureflagProviders, bool defaultValue)
        {
            // Values are bucketed by the priority reported in each read result, not the provider's
            // own priority.
            var featureValues = new Dictionary<FeatureProviderPriority, List<bool>>();
            try
            {
                await EnsureFeatureProviderInitializedAsync(featureflagProviders).ConfigureAwait(false);
                // Only providers whose type appears in the request are considered. GroupBy keeps
                // the order of the descending sort, so groups arrive highest priority first.
                var featureValueGroups = featureProviders.Where(featureProvider => featureflagProviders.ContainsProviderType(featureProvider.Key)).OrderByDescending(featureProvider => featureProvider.Value.Priority).GroupBy(featureProvider => featureProvider.Value.Priority);
                foreach (var featureValueGroup in featureValueGroups)
                {
                    foreach (var featureProviderKvp in featureValueGroup)
                    {
                        // Maps the provider back to the caller's entry to get the feature id and
                        // evaluator for that provider type.
                        var flag = featureflagProviders.GetFlagProviderByType(featureProviderKvp.Key);
                        var featureValue = await featureProviderKvp.Value.ReadFeatureValueAsync(flag.FeatureId, defaultValue, flag.FeatureEvaluator).ConfigureAwait(false);
                        if (featureValue.FeatureFound)
                        {
                            if (!featureValues.TryGetValue(featureValue.Priority, out var _))
                            {
                                featureValues.Add(featureValue.Priority, new List<bool>());
                            }

                            featureValues[featureValue.Priority].Add(featureValue.Value);
                        }
                    }

                    // Checked only after the whole group is read, so every provider of equal
                    // priority contributes before returning.
                    if (featureValues.Count > 0)
                    {
                        var responseGroup = featureValues.First();
                        // All acts as a logical AND over the bucket: [true, true] gives true, and
                        // [true, false] gives false.
                        return responseGroup.Value.All(x => x);
                    }
                }
            }
            catch (Exception e) when (!e.IsCritical())
            {
                OktaAuthenticator.Logger.WriteErrorEx($"Error occurred while evaluating the feature value, exception - {e.Message}");
            }

            // Reached when nothing matched, no provider found the feature, or an exception was
            // logged.
            return defaultValue;
        }

        private async Task EnsureFeatureProviderInitializedAsync(IList<FeatureFlagProvider> featureFlagProviders)
        {
            foreach (var featureFlagProvider in featureFlagProviders)
            {
                await EnsureFeatureProviderInitializedAsync(featureFlagProvider).ConfigureAwait(false);
            }
        }

        private async Task EnsureFeatureProviderInitializedAsync(FeatureFlagProvider featureFlagProvider)
        {
            await EnsureFeatureProviderInitializedAsync(featureFlagProvider.FeatureProviderType).ConfigureAwait(false);
        }

        private async Task EnsureFeatureProviderInitializedAsync(FeatureProviderTypes featureProviderTypes)
        {
            // Iterates over each provider type produced by ToList from the given value, creating
            // any that are not cached yet.
            foreach (var featureProviderType in featureProviderTypes.ToList())
            {
                // Check and insert are not atomic. Two concurrent callers may both create and
                // initialize a provider, and TryAdd keeps whichever is added first.
                if (!featureProviders.TryGetValue(featureProviderType, out var _))
                {
                    var featureProvider = featureProviderFactory.CreateFeatureProvider(featureProviderType);
                    featureProvider.EnsureNotNull($"Feature provider of type {featureProviderType} is null");

                    // Awaited before TryAdd, so a provider that fails initialization is never
                    // cached and will be retried on the next call.
                    await featureProvider.InitAsync(cancellationTokenSource.Token).ConfigureAwait(false);
                    featureProviders.TryAdd(featureProviderType, featureProvider);
                }
            }
        }

        private void Dispose(bool disposing)
        {
            // The disposed guard makes repeated Dispose calls no-ops, avoiding a second Cancel or
            // Dispose on the token source.
            if (!disposed)
            {
                if (disposing)
                {
                    cancellationTokenSource?.Cancel();
                    cancellationTokenSource?.Dispose();
                }
                disposed = true;
            }
        }
    }
}
