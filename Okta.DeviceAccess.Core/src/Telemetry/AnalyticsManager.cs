using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Okta.DeviceAccess.Core.Helpers;
using Okta.DeviceAccess.Core.Logging;

namespace Okta.DeviceAccess.Core.Telemetry
{
    /// <summary>
    /// Records analytics events and errors, with their properties, in the file log. No analytics
    /// service is called.
    /// </summary>
    public class AnalyticsManager : IAnalyticsManager
    {
        private readonly IOktaDeviceAccessFileLogger logger;

        public AnalyticsManager(IOktaDeviceAccessFileLogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// The file log needs no setup, so this only records that tracking has started.
        /// </summary>
        public Task Initialize()
        {
            this.logger.WriteInfo($"Analytics events are recorded in {this.logger.LogDirectory}.");
            return Task.CompletedTask;
        }

        public void TrackEvent(string eventName, bool withLocalReport = false)
        {
            // An empty array routes to the params overload, so events with and without properties
            // are written in one format.
            this.TrackEvent(eventName, withLocalReport, Array.Empty<(string propertyName, string value)>());
        }

        public void TrackEvent(string eventName, bool withLocalReport = false, params (string propertyName, string value)[] properties)
        {
            // The result reads like "Analytics event Login LocalReport=False Source=Tray", because
            // the formatted properties always start with a space.
            this.logger.WriteInfo($"Analytics event {eventName}{FormatProperties(withLocalReport, properties)}");
        }

        public void TrackError(Exception exception, bool attachLogs = true, int logCount = 1, bool withLocalReport = false)
        {
            this.TrackError(exception, attachLogs, logCount, withLocalReport, Array.Empty<(string propertyName, string value)>());
        }

        /// <summary>
        /// With attachLogs, the last logCount lines of the newest log file are recorded with the
        /// error.
        /// </summary>
        public void TrackError(Exception exception, bool attachLogs = true, int logCount = 1, bool withLocalReport = false, params (string propertyName, string value)[] properties)
        {
            // A null exception still produces a line, with an empty type name and message, as in
            // "Analytics error : LocalReport=False".
            var message = $"Analytics error {exception?.GetType().Name}: {exception?.Message}{FormatProperties(withLocalReport, properties)}";
            // A logCount of zero or below skips reading the log file entirely.
            if (attachLogs && logCount > 0)
            {
                // The log is read before this error is written, so the attached lines are the ones
                // that came before it.
                message += Environment.NewLine + "Last log lines:" + Environment.NewLine + string.Join(Environment.NewLine, this.ReadLastLogLines(logCount));
            }

            this.logger.WriteError(message, exception);
        }

        public void TrackErrorWithLogging(
            Exception exception,
            string message,
            bool attachLogs = true,
            int logCount = 1,
            bool withLocalReport = false,
            [CallerFilePath] string fileName = "",
            [CallerMemberName] string memberName = "")
        {
            // The exception is written here with the caller's message and source location, and
            // then written again below as an analytics error.
            this.logger.WriteError(message, exception, fileName, memberName);
            this.TrackError(exception, attachLogs, logCount, withLocalReport);
        }

        /// <summary>
        /// The log files are recorded by name with the error's properties.
        /// </summary>
        public void TrackErrorWithAdditionalLogs(Exception exception, (string propertyName, string value)[] properties, string[] logFiles)
        {
            // Null properties or a null file list count as empty. For example, files "a.log" and
            // "b.log" add LogFiles=a.log;b.log.
            var allProperties = (properties ?? Array.Empty<(string propertyName, string value)>())
                .Concat(new[] { ("LogFiles", string.Join(";", logFiles ?? Array.Empty<string>())) })
                .ToArray();
            // No log lines are attached here; the named files stand in for them.
            this.TrackError(exception, false, 0, false, allProperties);
        }

        private static string FormatProperties(bool withLocalReport, (string propertyName, string value)[] properties)
        {
            // LocalReport is always printed, even when there are no properties.
            var formatted = $" LocalReport={withLocalReport}";
            foreach (var (propertyName, value) in properties ?? Array.Empty<(string propertyName, string value)>())
            {
                formatted += $" {propertyName}={value}";
            }

            return formatted;
        }

        private IEnumerable<string> ReadLastLogLines(int logCount)
        {
            try
            {
                // Every file in the top level of the log directory counts, whatever its extension,
                // and the newest is chosen by last write time. A missing directory throws and is
                // handled below.
                var logFile = new DirectoryInfo(this.logger.LogDirectory)
                    .GetFiles()
                    .OrderByDescending(file => file.LastWriteTimeUtc)
                    .FirstOrDefault();
                if (logFile == null)
                {
                    return Enumerable.Empty<string>();
                }

                // The file logger keeps the file open, so it is read with shared access.
                var lastLines = new Queue<string>();
                using (var reader = new StreamReader(new FileStream(logFile.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        lastLines.Enqueue(line);
                        if (lastLines.Count > logCount)
                        {
                            lastLines.Dequeue();
                        }
                    }
                }

                return lastLines;
            }
            catch (Exception ex) when (!ex.IsCritical())
            {
                // A read failure becomes one line in the report, so tracking the original error
                // does not itself fail.
                return new[] { $"The log could not be read: {ex.Message}" };
            }
        }
    }
}
