/*
 * Exports finished OpenTelemetry activities as analytics events. Each activity in a batch goes to
 * a background task that flattens its tags, trace id, status, duration and per-name event counts
 * into string pairs and passes them to TrackEvent on the analytics manager. The event name is the
 * display name plus a suffix chosen by status, sent with the local-report flag set through
 * ActivityExtensions. ReportStartOfActivity follows the same path with only the trace id.
 * Non-critical exceptions go to TrackErrorWithLogging instead of being thrown.
 */
using OpenTelemetry;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Okta.DeviceAccess.Core.Helpers;
using Okta.DeviceAccess.Core.Logging;
using System.Threading.Tasks;
using System;

namespace Okta.DeviceAccess.Core.Telemetry
{
    public class AnalyticsActivityExporter : BaseExporter<Activity>
    {
        private const string startedEventSuffix = "Started";
        private const string succeededEventSuffix = "Succeeded";
        private const string failedEventSuffix = "Failed";
        private const string cancelledEventSuffix = "Cancelled";

        private readonly IAnalyticsManager analyticsManager;
        private readonly IOktaDeviceAccessFileLogger logger;

        public AnalyticsActivityExporter(IAnalyticsManager analytics, IOktaDeviceAccessFileLogger logger)
        {
            this.logger = logger;
            this.analyticsManager = analytics;
        }

        /// <summary>
        /// Returns Success as soon as the tasks are queued, so the result never reflects whether
        /// any event was actually tracked.
        /// </summary>
        public override ExportResult Export(in Batch<Activity> batch)
        {
            logger.WriteVerbose($"Exporting completed activities... Count: {batch.Count}");

            // prevent from sending telemetry events recursively
            using (SuppressInstrumentationScope.Begin())
            {
                foreach (var activity in batch)
                {
                    // prevent from blocking the calling code while processing telemetry events
                    Task.Run(() => ReportEndOfActivity(activity));
                }

                return ExportResult.Success;
            }
        }

        /// <summary>
        /// Reports the activity start
        /// </summary>
        /// <param name="activity"></param>
        internal void ReportStartOfActivity(Activity activity)
        {
            if (activity == null) return;

            // Only the trace id is added; the event name still comes from the current status, e.g.
            // InProgress gives the display name plus "Started".
            var additionalProps = new (string Name, object Value)[]
            {
                ("TraceId", activity.TraceId)
            };

            ReportActivity(activity, additionalProps);
        }

        /// <summary>
        /// Reports the activity end
        /// </summary>
        /// <param name="activity"></param>
        internal void ReportEndOfActivity(Activity activity)
        {
            if (activity == null) return;

            // Status is written as the enum name and Duration as a TimeSpan string, e.g.
            // "00:00:01.5000000".
            var additionalProps = new (string Name, object Value)[]
            {
                ("TraceId", activity.TraceId),
                ("Status", activity.GetStatus()),
                ("Duration", activity.Duration)
            };

            ReportActivity(activity, additionalProps);
        }

        private void ReportActivity(Activity activity, params (string Name, object Value)[] additionalProps)
        {
            try
            {
                // Order is tags first, then the extra properties, then event counts; keys are not
                // deduplicated, so a tag named "Status" would appear twice.
                var props = new List<(string Key, string Value)>();

                // add default activity tags
                foreach (var tag in activity.TagObjects)
                {
                    props.Add((tag.Key, tag.Value.ToString()));
                }

                foreach (var (Name, Value) in additionalProps)
                {
                    props.Add((Name, Value.ToString()));
                }

                // add the number of occurrences of each activity event
                foreach (var eventGroup in activity.Events.GroupBy(e => e.Name))
                {
                    // E.g. events Retry, Retry, Timeout add ("Retry","2") and ("Timeout","1").
                    props.Add((eventGroup.Key, eventGroup.Count().ToString()));
                }

                var isInLocalReport = activity.GetIsInLocalReport();
                var eventName = GetEventName(activity);

                analyticsManager.TrackEvent(eventName, isInLocalReport, props.ToArray());
            }
            catch (System.Exception ex) when (!ex.IsCritical())
            {
                analyticsManager.TrackErrorWithLogging(ex, "An error occurred while reporting activity: " + activity.DisplayName);
            }
        }

        /// <summary>
        /// Extracts an event name from an activity information
        /// </summary>
        /// <param name="activity"></param>
        /// <returns></returns>
        private static string GetEventName(Activity activity)
        {
            var status = activity.GetStatus();
            switch (status)
            {
                case ActivityStatus.InProgress:
                    // E.g. display name "Login" with status Failed yields "LoginFailed"; status
                    // Unknown yields plain "Login".
                    return activity.DisplayName + startedEventSuffix;
                case ActivityStatus.Succeeded:
                    return activity.DisplayName + succeededEventSuffix;
                case ActivityStatus.Cancelled:
                    return activity.DisplayName + cancelledEventSuffix;
                case ActivityStatus.Failed:
                    return activity.DisplayName + failedEventSuffix;
                default:
                    return activity.DisplayName;
            }
        }
    }
}
