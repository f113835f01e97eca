using Okta.Devices.SDK.Extensions;
using System;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// This is a base class for loggers. It contains common logic for handling log levels and truncating
    /// logged messages.
    /// </summary>
    public abstract class ConfigurableLogger : ILogger
    {
        /// <summary>
        /// Default maximum log message length.
        /// </summary>
        internal const int DefaultMaxMessageLength = 8192;

        private readonly int maxMessageLength;

        /// <summary>
        /// This method must be implemented by the derived class to write the log message to the corresponding resource.
        /// The <see cref="ConfigurableLogger"/> specifies whether or not a message needs to be written based on the LogLevel property, but
        /// it doesn't handle writing to the log file or console.
        /// </summary>
        /// <param name="logLevel">Log level</param>
        /// <param name="component">Okta SDK module name</param>
        /// <param name="message">Message to log</param>
        protected abstract void WriteLog(LogLevel logLevel, string component, string message);

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurableLogger" /> class.
        /// </summary>
        /// <param name="logLevel">Configures the logging level for the logger.</param>
        /// <param name="maxMessageLength">The max message length. If the message exceeds the length, the message is truncated.</param>
        /// <exception cref="ArgumentException">Thrown when maxMessageLength is less than 100.</exception>
        protected ConfigurableLogger(LogLevel logLevel, int maxMessageLength = DefaultMaxMessageLength)
        {
            // Rejects lengths below 100, so a truncated message always keeps at least that much
            // text.
            if (maxMessageLength < 100)
            {
                throw new ArgumentException("Unsupported value for maxMessageLength.", nameof(maxMessageLength));
            }

            LogLevel = logLevel;
            this.maxMessageLength = maxMessageLength;
        }

        /// <summary>
        /// Gets or sets the LogLevel that is used in logging conditions to determine whether or not to
        /// log a message from the corresponding write method (WriteInfo,
        /// WriteWarning, WriteError, etc.).
        /// </summary>
        public LogLevel LogLevel { get; set; }

        /// <summary>
        /// Write a debug message.
        /// </summary>
        /// <param name="component">Okta SDK module name.</param>
        /// <param name="message">Message to log.</param>
        public void WriteDebug(string component, string message)
        {
            WriteConditionally(LogLevel.Debug, component, message);
        }

        /// <summary>
        /// Write an error message.
        /// </summary>
        /// <param name="component">Okta SDK module name.</param>
        /// <param name="message">Message to log.</param>
        public void WriteError(string component, string message)
        {
            WriteConditionally(LogLevel.Error, component, message);
        }

        /// <summary>
        /// Write an informational message.
        /// </summary>
        /// <param name="component">Okta SDK module name.</param>
        /// <param name="message">Message to log.</param>
        public void WriteInfo(string component, string message)
        {
            WriteConditionally(LogLevel.Info, component, message);
        }

        /// <summary>
        /// Write a warning message.
        /// </summary>
        /// <param name="component">Okta SDK module name.</param>
        /// <param name="message">Message to log.</param>
        public void WriteWarning(string component, string message)
        {
            WriteConditionally(LogLevel.Warning, component, message);
        }

        private void WriteConditionally(LogLevel logLevel, string component, string message)
        {
            // A larger LogLevel lets more through, so it depends on the enum ordering Debug above
            // Info above Warning above Error. For example, with Warning set, Warning and Error
            // messages are written and Info and Debug are dropped.
            if (LogLevel >= logLevel)
            {
                // Truncation runs only after the level check passes, so filtered messages cost
                // nothing more; a null message is passed to AutoTruncate as it is.
                WriteLog(logLevel, component, message.AutoTruncate(maxMessageLength));
            }
        }
    }
}
