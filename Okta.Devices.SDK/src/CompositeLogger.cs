using System;
using System.Collections.Generic;
using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// This class is an implementation of the ILogger interface for the Okta Authenticator library.
    /// It will write to all registered loggers that are enabled.
    /// </summary>
    public class CompositeLogger : ILogger
    {
        /// <summary>
        /// Keyed by concrete runtime type, so at most one logger per class is held; the bool is the
        /// enabled flag.
        /// </summary>
        private IDictionary<Type, (ILogger, bool)> loggers;

        /// <summary>
        /// Initializes a new instance of the <see cref="CompositeLogger" /> class.
        /// </summary>
        public CompositeLogger()
        {
            this.loggers = new Dictionary<Type, (ILogger, bool)>();
        }

        #region ILogger Interface Implementation

        /// <summary>
        /// Writes the debug level message to the logger.
        /// </summary>
        /// <param name="component">Okta SDK module name.</param>
        /// <param name="message">Message to log.</param>
        public void WriteDebug(string component, string message)
        {
            WriteToLoggers((l) => l.WriteDebug(component, message));
        }

        /// <summary>
        /// Writes the error level message to the specified logger.
        /// </summary>
        /// <param name="component">Okta SDK module name.</param>
        /// <param name="message">Message to log.</param>
        public void WriteError(string component, string message)
        {
            WriteToLoggers((l) => l.WriteError(component, message));
        }

        /// <summary>
        /// Writes the info level message to the logger.
        /// </summary>
        /// <param name="component">Okta SDK module name.</param>
        /// <param name="message">Message to log.</param>
        public void WriteInfo(string component, string message)
        {
            WriteToLoggers((l) => l.WriteInfo(component, message));
        }

        /// <summary>
        /// Writes the warn level message to the logger.
        /// </summary>
        /// <param name="component">Okta SDK module name.</param>
        /// <param name="message">Message to log.</param>
        public void WriteWarning(string component, string message)
        {
            WriteToLoggers((l) => l.WriteWarning(component, message));
        }

        #endregion

        #region CompositeLogger Helper Methods

        public bool ContainsLogger(Type loggerType)
        {
            return this.loggers.ContainsKey(loggerType);
        }

        public bool GetLoggerByType(Type loggerType, out ILogger logger)
        {
            // A disabled logger is reported as not found, even though ContainsLogger still returns
            // true for it.
            if (this.loggers.TryGetValue(loggerType, out var entry) && entry.Item2)
            {
                logger = entry.Item1;
                return true;
            }

            logger = null;
            return false;
        }

        public bool AddLogger(ILogger logger)
        {
            logger.EnsureNotNull(nameof(logger));

            var type = logger.GetType();

            // A second instance of the same class is rejected and the first one is kept.
            if (this.ContainsLogger(type))
            {
                return false;
            }

            // A newly added logger always starts enabled.
            this.loggers[type] = (logger, true);
            return true;
        }

        public bool RemoveLogger(Type loggerType)
        {
            return this.loggers.Remove(loggerType);
        }

        public bool IsEnabled(Type loggerType)
        {
            if (!this.loggers.TryGetValue(loggerType, out var entry))
            {
                return false;
            }

            return entry.Item2;
        }

        public bool EnableLogger(Type loggerType)
        {
            return ChangeLoggerStatus(loggerType, true);
        }

        public bool DisableLogger(Type loggerType)
        {
            return ChangeLoggerStatus(loggerType, false);
        }

        private void WriteToLoggers(Action<ILogger> write)
        {
            // Enumerates the live dictionary, so adding or removing loggers on another thread
            // while this loop runs can throw.
            foreach (var entry in this.loggers.Values)
            {
                if (entry.Item2)
                {
                    write(entry.Item1);
                }
            }
        }

        private bool ChangeLoggerStatus(Type loggerType, bool isEnabled)
        {
            if (this.loggers.TryGetValue(loggerType, out var entry))
            {
                // The tuple is a value copy, so it must be stored back into the dictionary for the
                // change to stick.
                entry.Item2 = isEnabled;
                this.loggers[loggerType] = entry;
                return true;
            }

            return false;
        }

        #endregion
    }
}
