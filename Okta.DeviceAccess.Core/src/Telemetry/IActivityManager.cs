namespace Okta.DeviceAccess.Core.Telemetry
{
    /// <summary>
    /// Tracks enrolment and sign-in activities by trace id; the id that StartActivity returns must
    /// be passed to the later calls.
    /// </summary>
    public interface IActivityManager
    {

        /// <summary>
        /// Start tracking of an operation.
        /// </summary>
        /// <param name="activityType">The type of the activity to track.</param>
        /// <param name="includeInLocalReport">Indicates if the tracked activity should be included in local report or not.</param>
        /// <param name="metadata">Additional metadata (key\value pairs) to include.</param>
        /// <returns>Trace Id corresponding the new activity record.</returns>
        string StartActivity(ActivityType activityType, bool includeInLocalReport = false, params (string propertyName, object value)[] metadata);

        /// <summary>
        /// Stop tracking an operation and record its final status.
        /// </summary>
        /// <param name="traceId">Trace Id of the activity to end</param>
        /// <param name="status">Final status of the activity.</param>
        /// <param name="metadata">Additional metadata (key\value pairs) to include.</param>
        void EndActivity(string traceId, ActivityStatus status, params (string propertyName, object value)[] metadata);

        /// <summary>
        /// Update the metadata of an ongoing activity.
        /// </summary>
        /// <param name="traceId">Trace Id of the activity to update.</param>
        /// <param name="metadata">Metadata (key\value pairs) to update in the activity</param>
        bool UpdateActivityMetadata(string traceId, params (string propertyName, object value)[] metadata);

        /// <summary>
        /// Record an activity event on an ongoing activity.
        /// </summary>
        /// <param name="traceId">Trace Id of the activity.</param>
        /// <param name="innerEvent">Type of activity event to record.</param>
        bool RecordActivityEvent(string traceId, ActivityInnerEvent innerEvent);
    }
}
