using System;
using System.Threading.Tasks;

namespace Okta.DeviceAccess.Core.Telemetry
{
    /// <summary>
    /// Analytics Manager is used to manager analytics in the system.
    /// </summary>
    public interface IAnalyticsManager
    { 
        /// <summary>
        /// Initialize telemetry mechanism.
        /// </summary>
        Task Initialize();

        /// <summary>
        /// Track an event without properties.
        /// </summary>
        /// <param name="eventName">Name of the event to be tracked.</param>
        /// <param name="withLocalReport">Indicates if the tracked event should be included in local reporting or not.</param>
        void TrackEvent(string eventName, bool withLocalReport = false);

        /// <summary>
        /// Track an event with properties.
        /// </summary>
        /// <param name="eventName">Name of the event to be tracked.</param>
        /// <param name="properties">List of properties to be tracked associated with the event.</param>
        /// <param name="withLocalReport">Indicates if the tracked event should be included in local reporting or not.</param>
        void TrackEvent(string eventName, bool withLocalReport = false, params (string propertyName, string value)[] properties);

        /// <summary>
        /// Track an error with its stack trace associated with it.
        /// </summary>
        /// <param name="exception">Exception to track.</param>
        /// <param name="attachLogs">Indicates if logs would be attached to the telemetry event or not. </param>
        /// <param name="logCount">The amount of logs to attach, works only if attachLogs is set to true.</param>
        /// <param name="withLocalReport">Indicates if the tracked event should be included in local reporting or not.</param>
        void TrackError(Exception exception, bool attachLogs = true, int logCount = 1, bool withLocalReport = false);

        /// <summary>
        /// Track an error with its stack trace associated with it.
        /// </summary>
        /// <param name="exception">Exception to track.</param>
        /// <param name="attachLogs">Indicates if logs would be attached to the telemetry event or not. </param>
        /// <param name="logCount">The amount of logs to attach, works only if attachLogs is set to true.</param>
        /// <param name="withLocalReport">Indicates if the tracked event should be included in local reporting or not.</param>
        /// <param name="properties">List of properties to be tracked associated with the event.</param>
        void TrackError(Exception exception, bool attachLogs = true, int logCount = 1, bool withLocalReport = false, params (string propertyName, string value)[] properties);

        /// <summary>
        /// Track an error with its stack trace associated with it.
        /// </summary>
        /// <param name="exception">Exception to track.</param>
        /// <param name="message">The message to be written to the log file.</param>
        /// <param name="attachLogs">Indicates if logs would be attached to the telemetry event or not. </param>
        /// <param name="logCount">The amount of logs to attach, works only if attachLogs is set to true.</param>
        /// <param name="fileName">File name where the log was fired.</param>
        /// <param name="withLocalReport">Indicates if the tracked event should be included in local reporting or not.</param>
        /// <param name="memberName">Member name where the log was fired.</param>
        void TrackErrorWithLogging(
            Exception exception,
            string message,
            bool attachLogs = true,
            int logCount = 1,
            bool withLocalReport = false,
            [System.Runtime.CompilerServices.CallerFilePath] string fileName = "",
            [System.Runtime.CompilerServices.CallerMemberName] string memberName = "");

        /// <summary>
        /// Track an error with its stack trace associated with it.
        /// </summary>
        /// <param name="exception">Exception to track.</param>
        /// <param name="properties">List of properties to be tracked associated with the event.</param>
        /// <param name="logFiles">List of log files to be included with the event. Preferably unique names.</param>
        void TrackErrorWithAdditionalLogs(Exception exception, (string propertyName, string value)[] properties, string[] logFiles);
    }
}
