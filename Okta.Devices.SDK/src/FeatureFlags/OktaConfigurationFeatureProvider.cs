/*
 * Supplies boolean feature flags taken from the Okta organization settings of every enrolled
 * organization. InitAsync starts a long-running loop that reads the stored enrollments, fetches
 * each organization's settings over the web client, merges them into a shared concurrent
 * dictionary, and then sleeps for the configured number of hours. InitAsync waits until the first
 * pass has finished, so reads after it see the merged flags. ReadFeatureValueAsync serves only
 * from that dictionary and falls back to the caller's default when a flag is missing or cannot be
 * converted.
 */
namespace Okta.Devices.SDK.FeatureFlags
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Extensions;
    using Extensions.Error;
    using Serialization;

    /// <summary>
    /// Feature Provider class for Okta Configuration
    /// </summary>
    /// This class also contains the background task logic to fetch the okta configuration
    /// periodically and update the local cache.
    public class OktaConfigurationFeatureProvider : FeatureProviderBase
    {
        /// <summary>
        /// Keys compare case-insensitively, so "bugreportingenabled" finds the same flag as
        /// "BugReportingEnabled".
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> featureFlags;

        /// <summary>
        /// Completed after the first refresh pass, even if that pass logged failures, and lets
        /// InitAsync return only once the flags have been loaded.
        /// </summary>
        private readonly TaskCompletionSource<bool> featureFlagsTaskCompletionSource = new TaskCompletionSource<bool>();

        private readonly IFeatureProviderConfiguration featureProviderConfiguration;

        public OktaConfigurationFeatureProvider(IFeatureProviderConfiguration featureProviderConfiguration)
        {
            this.featureProviderConfiguration = featureProviderConfiguration;
            this.featureFlags = new ConcurrentDictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
            this.SetPriority(FeatureProviderPriority.Medium);
        }

        /// <summary>
        /// The first await only waits until the background delegate has started; the second waits
        /// for the first refresh to finish.
        /// </summary>
        public override async Task<bool> InitAsync(CancellationToken cancellationToken)
        {
            await this.ScheduleBackgroundTaskAsync(cancellationToken).ConfigureAwait(false);
            return await this.featureFlagsTaskCompletionSource.Task.ConfigureAwait(false);
        }

        /// <summary>
        /// The evaluator, when given, receives the stored bool and the default and may return any
        /// object; CreateFeatureValue then converts it to T. If the lookup or the conversion throws
        /// a non-critical exception, the code falls through to the default path.
        /// </summary>
        public override Task<FeatureValue<T>> ReadFeatureValueAsync<T>(string featureId, T defaultValue, IFeatureEvaluator featureEvaluator)
        {
            featureId.EnsureNotNull(nameof(featureId));

            if (featureFlags.ContainsKey(featureId))
            {
                try
                {
                    object value = featureFlags[featureId];
                    if (featureEvaluator != null)
                    {
                        value = featureEvaluator.Evaluate(value, defaultValue);
                    }

                    return Task.FromResult(CreateFeatureValue<T>(featureId, value));
                }
                catch (Exception e) when (!e.IsCritical())
                {
                    OktaAuthenticator.Logger.WriteInfoEx($"Error occurred while reading the feature value. exception message {e.Message}");
                }
            }
            // A null identifier makes FeatureFound false, which signals that the default was used.
            return Task.FromResult(CreateFeatureValue<T>(null, defaultValue));
        }

        private Task ScheduleBackgroundTaskAsync(CancellationToken cancellationToken)
        {
            // StartNew with an async delegate produces a task of a task; the outer task completes
            // once RunBackgroundTaskAsync returns at its first await, not when the loop ends.
            return Task.Factory.StartNew(
                () =>
                {
                    return this.RunBackgroundTaskAsync(cancellationToken);
                },
                cancellationToken,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Cancellation ends the loop either at the while check or when Task.Delay throws on the
        /// cancelled token.
        /// </summary>
        private async Task RunBackgroundTaskAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                OktaAuthenticator.Logger.WriteInfoEx("Refreshing the local cache");

                await this.ReadOktaOrgConfigurationsAsync(cancellationToken).ConfigureAwait(false);
                // TrySetResult, because later passes would otherwise try to complete the same
                // source again.
                this.featureFlagsTaskCompletionSource.TrySetResult(true);

                OktaAuthenticator.Logger.WriteInfoEx(
                        $"Background task going to wait for {this.featureProviderConfiguration.OktaConfigurationRefreshInterval} hours.");

                await Task.Delay(
                    TimeSpan.FromHours(this.featureProviderConfiguration.OktaConfigurationRefreshInterval),
                    cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task ReadOktaOrgConfigurationsAsync(CancellationToken cancellationToken)
        {
            try
            {
                OktaAuthenticator.Logger.WriteInfoEx("Get all the device enrollments");
                IEnumerable<DeviceEnrollment> deviceEnrollments = await StorageManager.GetAllAsync<DeviceEnrollment>().ConfigureAwait(false);

                // Grouping by OrganizationId and keeping the first enrollment means each
                // organization is fetched once per pass, even with several enrollments in it.
                await deviceEnrollments.GroupBy(enrollment => enrollment.OrganizationId)
                            .Select(orgGroup => orgGroup.First()).ForEachAsync(async enrollment =>
                            {
                                OrganizationInformation organizationInformation = await StorageManager.TryGetDataAsync<OrganizationInformation>(enrollment.OrganizationId).ConfigureAwait(false);

                                OktaAuthenticator.Logger.WriteInfoEx("Fetching the Okta configuration from : " + organizationInformation.InternalUrl);
                                OktaOrganization oktaOrganization =
                                    await WebClient.GetOktaOrganization(new Uri(organizationInformation.InternalUrl))
                                        .ConfigureAwait(false);

                                OktaAuthenticator.Logger.WriteInfoEx("Add or update the Okta configuration from : " + organizationInformation.InternalUrl);
                                UpsertOktaConfigurationFeatureFlags(oktaOrganization);
                            }).ContinueWith(task =>
                            {
                                if (task.IsFaulted)
                                {
                                    OktaAuthenticator.Logger.WriteErrorEx(
                                        $"Fetching the Okta configuration failed with exception : {task.Exception.FlattenException()}");
                                }
                            }, cancellationToken, TaskContinuationOptions.None, TaskScheduler.Default).ConfigureAwait(false);

            }
            catch (Exception e) when (!e.IsCritical())
            {
                // Catches failures outside the continuation, such as reading the enrollments from
                // storage.
                OktaAuthenticator.Telemetry.ReportError("Unable to read Okta configuration.", e.FlattenException());
            }

        }

        /// <summary>
        /// Maps two organization settings onto the flags "AnalyticsCollectionEnabled" and
        /// "BugReportingEnabled".
        /// </summary>
        private void UpsertOktaConfigurationFeatureFlags(OktaOrganization oktaOrganization)
        {
            oktaOrganization.EnsureNotNull(nameof(oktaOrganization));

            UpsertFeatureFlags("AnalyticsCollectionEnabled", oktaOrganization.AnalyticsEnabled);
            UpsertFeatureFlags("BugReportingEnabled", oktaOrganization.BugReportingEnabled);
        }

        /// <summary>
        /// Example: org A reports true, so the flag is added as true; org B then reports false, and
        /// true &amp;&amp; false stores false. Nothing resets the dictionary, so a flag that turns
        /// false stays false for this instance.
        /// </summary>
        private void UpsertFeatureFlags(string featureId, bool value)
        {
            // We are doing logical and as if any of the orgs have disabled the flag it should be disabled for all
            if (!featureFlags.ContainsKey(featureId))
            {
                featureFlags.TryAdd(featureId, value);
            }

            featureFlags.TryGetValue(featureId, out var currentFeatureValue);
            // TryUpdate only writes if the value still equals the one just read; if another thread
            // changed it in between, this update is skipped.
            featureFlags.TryUpdate(featureId, currentFeatureValue && value, currentFeatureValue);
        }
    }
}
