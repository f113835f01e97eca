using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using Microsoft.Win32;
using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK.Win32
{
    /// <summary>
    /// Uses native Win32 library to write string messages to Application log.
    /// The recommended initialization is through EventViewerLogger.Configure.
    /// </summary>
    public class EventViewerLogger : EventLog, ILogger
    {
        #region Private Fields

        /// <summary>
        /// Event IDs are this base plus the numeric log level, so each level gets its own ID in the
        /// log.
        /// </summary>
        private const int BaseEventNumber = 8100;
        /// <summary>
        /// Once telemetry for a write failure is sent, further failures within this window are not
        /// reported.
        /// </summary>
        private const int PauseErrorReportsMinutes = 360; // 6 Hrs
        private readonly int maxMessageLength;
        private DateTime errorReportsIgnoredUntil;
        #endregion Private Fields

        #region Constructor

        /// <summary>
        /// Initializes a new instance of EventViewerLogger class with the definition of
        /// the event source and maximum message size.
        /// </summary>
        /// <param name="sourceName">Event Source name, used after initialization.</param>
        /// <param name="logName">Event Log name.</param>
        /// <param name="level">Maximum message log level.</param>
        /// <param name="maxMessageLength">Maximum length of the message.</param>
        public EventViewerLogger(string sourceName, string logName, LogLevel level, int maxMessageLength = 8192)
        {
            sourceName.EnsureNotNullOrBlank(nameof(sourceName));
            logName.EnsureNotNullOrBlank(nameof(logName));

            // Messages are truncated to this length, so a floor of 100 keeps at least a readable
            // prefix.
            if (maxMessageLength < 100)
            {
                throw new ArgumentException(@"Unsupported value for maxMessageLength.", nameof(maxMessageLength));
            }

            // Creating a source needs elevated rights, so Configure must have run beforehand; here
            // the source is only checked.
            if (!SourceExists(sourceName))
            {
                throw new InvalidOperationException($"Configure {nameof(EventViewerLogger)} first to create source {sourceName}");
            }

            Level = level;
            Source = sourceName;
            Log = logName;
            this.maxMessageLength = maxMessageLength;
            // MinValue makes the first failure always get reported.
            errorReportsIgnoredUntil = DateTime.MinValue;
        }

        #endregion Constructor

        #region Properties

        /// <summary>
        /// Logging level configured for the SDK.
        /// </summary>
        public LogLevel Level { get; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Calls EventLog.CreateEventSource to configure EventLog connector and the target event log for a sink.
        /// </summary>
        public static void Configure(string sourceName, string logName)
        {
            // Creating an existing source throws, so it is created only when absent; an existing
            // source stays with the log it was registered to.
            if (!SourceExists(sourceName))
            {
                CreateEventSource(new EventSourceCreationData(sourceName, logName));
            }
        }

        /// <inheritdoc />
        public void WriteInfo(string component, string message)
        {
            Write(LogLevel.Info, component, message);
        }

        /// <inheritdoc />
        public void WriteWarning(string component, string message)
        {
            Write(LogLevel.Warning, component, message);
        }

        /// <inheritdoc />
        public void WriteError(string component, string message)
        {
            Write(LogLevel.Error, component, message);
        }

        /// <inheritdoc />
        public void WriteDebug(string component, string message)
        {
            Write(LogLevel.Debug, component, message);
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Resiliency handler for Win32 related calls
        /// If repeated exceptions are encountered, we will only send telemetry
        /// every 6 hours to avoid spamming the telemetry for customers who are experiencing intermittent errors.
        /// </summary>
        /// <param name="message">Message to report to telemetry</param>
        /// <param name="ex">Exception to report to telemetry</param>
        /// <returns>
        ///  Always return false indicating the resiliency handler didn't take care of the error.
        /// </returns>
        protected virtual bool HandleError(string message, Exception ex)
        {
            var now = DateTime.UtcNow;
            // Not synchronized: concurrent failures can each see an expired window and send more
            // than one report.
            if (now > errorReportsIgnoredUntil)
            {
                OktaAuthenticator.Telemetry.ReportError(
                    $"Operating system reported an error when writing event entry to event log of type {ex?.GetType().Name}: {message}",
                    ex);
                // Failures are still swallowed during the pause; only telemetry is suppressed.
                errorReportsIgnoredUntil = now.AddMinutes(PauseErrorReportsMinutes);
            }

            // Deliberately return false to not retry the write
            return false;
        }

        /// <summary>
        /// Maps internal SDK log level to Win32 event log entry types.
        /// Both Critical and Error map to Error.
        /// </summary>
        /// <param name="level">Log level for a message</param>
        /// <returns>Log entry type corresponding to the log level.</returns>
        private static EventLogEntryType GetLogEntryType(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Warning:
                    return EventLogEntryType.Warning;
                case LogLevel.Error:
                case LogLevel.Critical:
                    return EventLogEntryType.Error;
                case LogLevel.Info:
                case LogLevel.Debug:
                default:
                    return EventLogEntryType.Information;
            }
        }

        private void Write(LogLevel level, string component, string message)
        {
            var needToRetry = false;
            // Levels are compared numerically, so this assumes a lower LogLevel value is more
            // severe; messages above the configured level are dropped.
            if (Level >= level)
            {
                // Component prefix is counted in the length limit, so a long component shortens
                // the message text.
                var messageCopy = $"{component}: {message}".AutoTruncate(this.maxMessageLength);
                try
                {
                    // The entry type is coarse (Critical and Error both map to Error), but the event
                    // ID still distinguishes each level.
                    WriteEntry(messageCopy, GetLogEntryType(level), BaseEventNumber + (int)level);
                }
                catch (Win32Exception win32ex)
                {
                    needToRetry =
                        HandleError(
                            $"Native error code: {win32ex.NativeErrorCode} and HResult: {win32ex.HResult}",
                            win32ex);
                }
                catch (AggregateException aggregate)
                {
                    // Flatten merges nested aggregates so the report carries the inner exceptions
                    // directly.
                    var ex = aggregate.Flatten();
                    needToRetry = HandleError(
                        $"HResult: {ex.HResult}",
                        ex);
                }
                catch (Exception ex) when (!ex.IsCritical())
                {
                    needToRetry = HandleError(
                        $"HResult: {ex.HResult}",
                        ex);
                }

                if (needToRetry)
                {
                    // Retrying recurses with no limit, so an override of HandleError that returns
                    // true must stop eventually, or the stack overflows.
                    Write(level, component, message);
                }
            }
        }

        #endregion Private Methods
    }
}
