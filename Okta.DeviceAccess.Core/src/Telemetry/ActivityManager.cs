using Okta.DeviceAccess.Core.Helpers;
using Okta.DeviceAccess.Core.Logging;
using OpenTelemetry.Trace;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Okta.DeviceAccess.Core.Telemetry
{
    /// <summary>
    /// This class uses OpenTelemetry libraries to expose methods to
    /// report the start and end of activities in the application.
    /// Activities are reported to analytics platform and to the local
    /// log file.
    /// </summary>
    public class ActivityManager : IActivityManager
    {
        private const string tracerSource = "OktaDeviceAccess.Tracer";

        private readonly IAnalyticsManager analyticsManager;

        private readonly IOktaDeviceAccessFileLogger logger;

        private readonly ConcurrentDictionary<string, Activity> trackedActivities;

        private bool disposedValue;

        public ActivityManager(IAnalyticsManager analytics, IOktaDeviceAccessFileLogger logger)
        {
            analyticsManager = analytics;
            this.logger = logger;
            trackedActivities = new ConcurrentDictionary<string, Activity>();
            // Lazy defers building the source, exporter and provider until first use, and lets
            // Dispose tell whether they were ever built.
            tracerInitializer = new Lazy<(ActivitySource, AnalyticsActivityExporter, OpenTelemetry.Trace.TracerProvider)>(Initialize);
        }

        /// <summary>
        /// Starts an activity of the provided type and records this activity locally and to analytics.
        /// </summary>
        /// <param name="type">The type of activity.</param>
        /// <param name="includeInLocalReport">Flag indicating whether the activity should be included in the local operational report.</param>
        /// <param name="metadata">Optional parameter for an array of tags associated with this activity.</param>
        /// <returns>String representing the trace ID of this activity.</returns>
        public string StartActivity(ActivityType type,
            bool includeInLocalReport = false,
            params (string propertyName, object value)[] metadata)
        {
            // Unknown is never tracked, and the empty ID it returns is rejected by every other
            // method here.
            if (type == ActivityType.Unknown)
            {
                return string.Empty;
            }

            try
            {
                logger.WriteVerbose($"Starting tracked activity {type}...");

                // Reading ActivitySource builds the provider first, so a listener for this source
                // exists; with no listener StartActivity returns null and the next line throws
                // into the catch.
                var previousActivity = Activity.Current;
                Activity.Current = null;
                var newActivity = ActivitySource.StartActivity(type.ToString());
                if (previousActivity != null)
                {
                    Activity.Current = previousActivity;
                }
                // The trace ID is the tracking key. Each tracked activity starts as a root, so it
                // gets its own trace ID even if another activity is current on this flow.
                string traceId = newActivity.TraceId.ToString();

                // Track the activity and report its beginning
                trackedActivities.TryAdd(traceId, newActivity);

                // Update the activity tags & status and report its beginning
                newActivity.SetStatus(ActivityStatus.InProgress);
                newActivity.SetIsInLocalReport(includeInLocalReport);
                newActivity.UpdateMetadata(metadata);
                // Tags and status are set before this call so the start report carries them.
                Exporter.ReportStartOfActivity(newActivity);

                return traceId;
            }
            catch (Exception ex) when (!ex.IsCritical())
            {
                analyticsManager.TrackErrorWithLogging(ex, $"Error while starting an activity for {type}");
            }

            // A failed start also yields an empty ID, so later calls with it only log a warning.
            return string.Empty;
        }

        /// <summary>
        /// Updates the metadata associated with a tracked activity. Metadata will be included with the final activity report.
        /// </summary>
        /// <param name="traceId">The trace ID associated with the activity.</param>
        /// <param name="metadata">The list of tags to report.</param>
        /// <returns>Returns true if it is able update the activity for the provided tag.</returns>
        public bool UpdateActivityMetadata(string traceId, params (string propertyName, object value)[] metadata)
        {
            // Only activities still tracked can change; after EndActivity or shutdown this returns
            // false.
            if (string.IsNullOrEmpty(traceId) || !trackedActivities.TryGetValue(traceId, out var activity))
            {
                logger.WriteWarning($"Metadata associated with activity {traceId} will not be updated");
                return false;
            }

            try
            {
                activity.UpdateMetadata(metadata);
                return true;
            }
            catch (Exception ex) when (!ex.IsCritical())
            {
                analyticsManager.TrackErrorWithLogging(ex, $"Error while updating the activity metadata associated with {traceId}");
            }

            return false;
        }

        /// <summary>
        /// Records a new event within an ongoing activity.
        /// </summary>
        /// <param name="traceId">Trace ID associated with the ongoing activity.</param>
        /// <param name="innerEvent">The inner event to record within an activity.</param>
        /// <returns>Returns true if it is able to record the activity event.</returns>
        public bool RecordActivityEvent(string traceId, ActivityInnerEvent innerEvent)
        {
            // An Unknown event is refused even when the activity is tracked.
            if (string.IsNullOrEmpty(traceId) ||
                innerEvent == ActivityInnerEvent.Unknown ||
                !trackedActivities.TryGetValue(traceId, out var activity))
            {
                logger.WriteWarning($"Event {innerEvent} for activity {traceId} will not be recorded");
                return false;
            }

            try
            {
                activity.AddEvent(new ActivityEvent(innerEvent.ToString()));

                return true;
            }
            catch (Exception ex) when (!ex.IsCritical())
            {
                analyticsManager.TrackErrorWithLogging(ex, $"Error while recording the activity event associated with {traceId}: {innerEvent}");
            }

            return false;
        }

        /// <summary>
        /// Completes a tracked activity and records it locally and to analytics.
        /// Tags & other metadata associated with the activity should be updated before this point.
        /// </summary>
        /// <param name="traceId">The trace ID associated with the activity.</param>
        /// <param name="status">The final status of the operation.</param>
        /// <param name="metadata">Optional parameter for an array of additional tags associated with this activity.</param>
        public void EndActivity(string traceId, ActivityStatus status, params (string propertyName, object value)[] metadata)
        {
            // Removing first means only one caller can end an activity. A repeated end finds
            // nothing and only logs, and the entry is gone even if the steps below throw.
            if (string.IsNullOrEmpty(traceId) || !trackedActivities.TryRemove(traceId, out var activity))
            {
                logger.WriteWarning($"No tracked activity with key {traceId} was found");
                return;
            }

            try
            {
                // Metadata and status must be set before Dispose. Dispose stops the activity, and
                // the export processor reports it at that moment, so later changes would not be
                // reported.
                activity.UpdateMetadata(metadata);
                activity.SetStatus(status);
                activity.Dispose();
                logger.WriteVerbose($"Tracked activity {activity.DisplayName} ended. Status: {activity.Status}");
            }
            catch (Exception ex) when (!ex.IsCritical())
            {
                analyticsManager.TrackErrorWithLogging(ex, $"Error while completing the activity associated with {traceId}");
            }
        }

        /// <summary>
        /// Disposes the resources held by this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Gets the status of the activity with the provided Id.
        /// </summary>
        /// <param name="traceId">The trace ID tracking the activity.</param>
        /// <returns>Returns the activity status. If an activity for the provided ID is not found, returns <see cref="ActivityStatus.Unknown"/></returns>
        internal ActivityStatus GetActivityStatus(string traceId)
        {
            if (string.IsNullOrEmpty(traceId) || !trackedActivities.TryGetValue(traceId, out var activity))
            {
                return ActivityStatus.Unknown;
            }

            return activity.GetStatus();
        }

        /// <summary>
        /// Determines if there are any on-going activities that are being tracked.
        /// Used for testing purposes only since it is bypassing instance encapsulation.
        /// </summary>
        /// <returns>True if there are pending activities being tracked.</returns>
        internal bool AnyPendingActivities() => !trackedActivities.IsEmpty;

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing after the first.
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Without this check, reading ActivitySource would build the tracer only to
                    // dispose it.
                    if (tracerInitializer.IsValueCreated)
                    {
                        // Pending activities are stopped while the provider still listens, so
                        // their end is still exported. Their status is left as InProgress.
                        ClearPendingActivities();
                        ActivitySource.Dispose();
                        Provider.Dispose();
                    }
                }

                disposedValue = true;
            }
        }

        private void ClearPendingActivities()
        {
            logger.WriteInfo($"Clearing pending activities... Current count: {trackedActivities.Count}");

            // ConcurrentDictionary is safe to iterate through
            // Link: https://learn.microsoft.com/en-us/dotnet/standard/collections/thread-safe/
            foreach (string key in trackedActivities.Keys)
            {
                // Remove and retreive the activity if it is still being tracked
                // rather than using TryGetValue since we will be removing it anyways
                if (trackedActivities.TryRemove(key, out var activity))
                {
                    activity.Dispose();
                }
            }

            logger.WriteVerbose($"Pending activities cleared. Currnet count: {trackedActivities.Count}");
        }

        #region Tracer properties and initialization

        private readonly Lazy<(ActivitySource, AnalyticsActivityExporter, OpenTelemetry.Trace.TracerProvider)> tracerInitializer;

        private ActivitySource ActivitySource => tracerInitializer.Value.Item1;

        private AnalyticsActivityExporter Exporter => tracerInitializer.Value.Item2;

        private OpenTelemetry.Trace.TracerProvider Provider => tracerInitializer.Value.Item3;

        private (ActivitySource, AnalyticsActivityExporter, OpenTelemetry.Trace.TracerProvider) Initialize()
        {
            var activitySource = new ActivitySource(tracerSource);
            var exporter = new AnalyticsActivityExporter(analyticsManager, logger);
            // AddSource must use the same name as the ActivitySource above, or StartActivity
            // returns null. SimpleActivityExportProcessor exports each activity on the stopping
            // thread as soon as it ends.
            var openTelemetryProvider = OpenTelemetry.Sdk.CreateTracerProviderBuilder()
                .AddSource(tracerSource)
                .AddProcessor(new OpenTelemetry.SimpleActivityExportProcessor(exporter))
                .Build();

            return (activitySource, exporter, openTelemetryProvider);
        }

        #endregion
    }
}
