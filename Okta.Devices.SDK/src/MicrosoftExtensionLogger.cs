/*
 * Adapts an SDK ILogger to the Microsoft.Extensions.Logging.ILogger interface.
 * CreateFromOktaLogger checks the input for null and wraps it. Log turns the state and any
 * exception into one message string and passes it to the wrapped logger's Write, along with a
 * mapped level and the event id's string form as the component.
 */
using System;
using System.Text;
using Okta.Devices.SDK;
using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Internal implementation of Micorosft ILogger.
    /// </summary>
    public class MicrosoftExtensionLogger : Microsoft.Extensions.Logging.ILogger
    {
        /// <summary>
        /// Wrapped SDK logger that receives every message passed to Log.
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// Protected, so instances come from CreateFromOktaLogger or from subclasses.
        /// </summary>
        protected MicrosoftExtensionLogger(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Creates a new Microsoft ILogger from the input logger.
        /// </summary>
        /// <param name="logger">Input okta logger.</param>
        /// <returns>Instance of Microsoft ILogger.</returns>
        public static Microsoft.Extensions.Logging.ILogger CreateFromOktaLogger(ILogger logger)
        {
            logger.EnsureNotNull(nameof(logger));
            return new MicrosoftExtensionLogger(logger);
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            return null;
        }

        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel)
        {
            // Every level reports as enabled, so callers always reach Log.
            return true;
        }

        public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, Microsoft.Extensions.Logging.EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            var builder = new StringBuilder();
            // Falls back to a fixed text built from the state's string form when there is no
            // formatter or the formatter returns null.
            builder.Append(formatter?.Invoke(state, exception) ?? string.Format("Failed to format message: {0}", state));
            if (exception != null)
            {
                // Only the exception's Message is added, not its type or stack trace.
                builder.Append(", Exception: " + exception.Message);
            }

            // The event id's string form serves as the component name in the SDK log entry.
            this.logger.Write(GetLogLevel(logLevel), eventId.ToString(), builder.ToString());
        }

        /// <summary>
        /// Trace, Debug and any unlisted value all map to Debug; each of the other levels maps to
        /// its counterpart, for example Information to Info.
        /// </summary>
        private LogLevel GetLogLevel(Microsoft.Extensions.Logging.LogLevel level)
        {
            switch (level)
            {
                case Microsoft.Extensions.Logging.LogLevel.Critical:
                    return LogLevel.Critical;
                case Microsoft.Extensions.Logging.LogLevel.Error:
                    return LogLevel.Error;
                case Microsoft.Extensions.Logging.LogLevel.Warning:
                    return LogLevel.Warning;
                case Microsoft.Extensions.Logging.LogLevel.Information:
                    return LogLevel.Info;
                case Microsoft.Extensions.Logging.LogLevel.None:
                    return LogLevel.None;
                case Microsoft.Extensions.Logging.LogLevel.Trace:
                case Microsoft.Extensions.Logging.LogLevel.Debug:
                default:
                    return LogLevel.Debug;
            }
        }
    }
}
