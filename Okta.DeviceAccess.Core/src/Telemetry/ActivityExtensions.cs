/*
 * Extension methods on Activity keep an ActivityStatus and an in-local-report flag as custom
 * properties, and read them back with fallbacks when they were never set. They also add tags in
 * bulk. SetStatus also mirrors the status onto the standard ActivityStatusCode, so exporters that
 * only understand that code still see success or error.
 */
using System.Diagnostics;

namespace Okta.DeviceAccess.Core.Telemetry
{
    public static class ActivityExtensions
    {
        /// <summary>
        /// Custom-property key shared by the local-report setter and getter; the status key is the
        /// literal "ActivityStatus", which must stay identical in SetStatus and GetStatus.
        /// </summary>
        private const string inLocalReportName = "IsInLocalReport";

        public static void SetStatus(this Activity activity, ActivityStatus newStatus)
        {
            activity.SetCustomProperty("ActivityStatus", newStatus);

            // Cancelled counts as an error as well as Failed; InProgress, Unknown and any other
            // value map to Unset.
            switch (newStatus)
            {
                case ActivityStatus.Succeeded:
                    activity.SetStatus(ActivityStatusCode.Ok);
                    break;
                case ActivityStatus.Cancelled:
                case ActivityStatus.Failed:
                    activity.SetStatus(ActivityStatusCode.Error);
                    break;
                default:
                    activity.SetStatus(ActivityStatusCode.Unset);
                    break;
            }
        }

        public static ActivityStatus GetStatus(this Activity activity)
        {
            var currentStatus = activity.GetCustomProperty("ActivityStatus");

            return (currentStatus != null) ? (ActivityStatus)currentStatus : ActivityStatus.Unknown;
        }

        public static void SetIsInLocalReport(this Activity activity, bool inLocalReport)
        {
            activity.SetCustomProperty(inLocalReportName, inLocalReport);
        }

        public static bool GetIsInLocalReport(this Activity activity)
        {
            var isInLocalReport = activity.GetCustomProperty(inLocalReportName);

            return (isInLocalReport != null) && ((bool)isInLocalReport);
        }

        public static void UpdateMetadata(this Activity activity, params (string key, object value)[] metadata)
        {
            foreach (var (key, value) in metadata)
            {
                activity.AddTag(key, value);
            }
        }
    }
}
