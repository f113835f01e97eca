using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;

namespace Okta.Devices.SDK.Extensions
{
    /// <summary>
    /// Contains usefule extensions to the <see cref="ILogger"/>.
    /// </summary>
    public static class LoggerExtensions
    {
        /// <summary>
        /// Default item separator for strings representing sequences of data.
        /// </summary>
        public const string DefaultItemSeparator = ",";

        /// <summary>
        /// Alternative item separator for strings representing sequences of data.
        /// Recommended to be used when sequence items are comma separated strings themselves.
        /// </summary>
        public const string SemicolonItemSeparator = ";";

        /// <summary>
        /// Writes info events.
        /// </summary>
        /// <param name="logger">The logger instance.</param>
        /// <param name="message">The log message.</param>
        /// <param name="callerName">The name of the caller flie</param>
        /// <param name="member">The member (function name) where logger is called.</param>
        public static void WriteInfoEx(this ILogger logger, string message, [CallerFilePath] string callerName = "", [CallerMemberName] string member = "")
        {
            ValidationExtensions.EnsureNotNull(logger, nameof(logger));

            logger.WriteInfo(GetComponent(callerName, member), message);
        }

        /// <summary>
        /// Writes warning erros.
        /// </summary>
        /// <param name="logger">The logger isntance.</param>
        /// <param name="message">The log message.</param>
        /// <param name="callerName">The name of the caller flie</param>
        /// <param name="member">The member (function name) where logger is called.</param>
        public static void WriteWarningEx(this ILogger logger, string message, [CallerFilePath] string callerName = "", [CallerMemberName] string member = "")
        {
            ValidationExtensions.EnsureNotNull(logger, nameof(logger));

            logger.WriteWarning(GetComponent(callerName, member), message);
        }

        /// <summary>
        /// Writes errors.
        /// </summary>
        /// <param name="logger">The logger isntance.</param>
        /// <param name="message">The log message.</param>
        /// <param name="callerName">The name of the caller flie</param>
        /// <param name="member">The member (function name) where logger is called.</param>
        public static void WriteErrorEx(this ILogger logger, string message, [CallerFilePath] string callerName = "", [CallerMemberName] string member = "")
        {
            ValidationExtensions.EnsureNotNull(logger, nameof(logger));

            logger.WriteError(GetComponent(callerName, member), message);
        }

        /// <summary>
        /// Writes debug info.
        /// </summary>
        /// <param name="logger">The logger isntance.</param>
        /// <param name="message">The log message.</param>
        /// <param name="callerName">The name of the caller flie</param>
        /// <param name="member">The member (function name) where logger is called.</param>
        public static void WriteDebugEx(this ILogger logger, string message, [CallerFilePath] string callerName = "", [CallerMemberName] string member = "")
        {
            ValidationExtensions.EnsureNotNull(logger, nameof(logger));

            logger.WriteDebug(GetComponent(callerName, member), message);
        }

        /// <summary>
        /// Writes a specific level of log.
        /// </summary>
        /// <param name="logger">The logger instance.</param>
        /// <param name="logLevel">The log level.</param>
        /// <param name="component">The log component.</param>
        /// <param name="message">The log message.</param>
        public static void Write(this ILogger logger, LogLevel logLevel, string component, string message)
        {
            ValidationExtensions.EnsureNotNull(logger, nameof(logger));

            // Critical is reported through WriteError. Any level not listed here is silently
            // dropped.
            switch (logLevel)
            {
                case LogLevel.Error:
                case LogLevel.Critical:
                    logger.WriteError(component, message);
                    break;

                case LogLevel.Info:
                    logger.WriteInfo(component, message);
                    break;

                case LogLevel.Warning:
                    logger.WriteWarning(component, message);
                    break;

                case LogLevel.Debug:
                    logger.WriteDebug(component, message);
                    break;
            }
        }

        /// <summary>
        /// Accepts a string and, depending on its length, returns
        /// either the original, untruncated, string if its length is
        /// equal or less than maxLength, or a truncated thisString if its
        /// length is greater than maxLength.
        /// </summary>
        public static string AutoTruncate(this string message, int maxLength)
        {
            // Null and empty input are returned as is, before maxLength is checked.
            if (string.IsNullOrEmpty(message))
            {
                return message;
            }

            if (message.Length <= maxLength)
            {
                return message;
            }

            // maxLength is only validated when truncation is actually needed, so a small value
            // does not throw for short messages.
            if (maxLength < 10)
            {
                throw new ArgumentException($"Unsupported maxLength value { maxLength }", nameof(maxLength));
            }

            // The result is exactly maxLength characters long; for example, maxLength 10 keeps 6
            // characters and adds " ...".
            return message.Substring(0, maxLength - 4) + " ...";
        }

        /// <summary>
        /// Returns a string representing the pii value as an id.
        /// </summary>
        /// <param name="value">The pii value.</param>
        /// <returns>The string representing the pii value as an id.</returns>
        public static string PiiToId(this string value)
        {
            // The id is an unpadded base64 SHA-256 of the UTF-8 text, so the same value always
            // maps to the same 43-character id. A null value throws.
            return value.CreateSha256Hash().ToBase64NoPadding();
        }

        /// <summary>
        /// Converts sequence of strings into a single string.
        /// </summary>
        /// <typeparam name="T">Type of sequence items.</typeparam>
        /// <param name="enumerable">Sequence of items.</param>
        /// <param name="defaultValue">Value to be returned if the sequence is empty or null.</param>
        /// <param name="separator">Separator between items.</param>
        /// <returns>Combined string or if sequence is empty, the default value.</returns>
        public static string ItemsToSingleString<T>(this IEnumerable<T> enumerable, string defaultValue = null, string separator = DefaultItemSeparator)
        {
            // The sequence may be enumerated twice, once by Any and once by ToArray.
            return enumerable != null && enumerable.Any() ? string.Join(separator, enumerable.ToArray()) : defaultValue;
        }

        internal static string GetComponent(string callerName, string member)
        {
            if (string.IsNullOrEmpty(callerName))
            {
                return member;
            }
            else
            {
                // Only backslashes are treated as separators, so a caller path built with forward
                // slashes is kept whole. For example, "C:\src\Foo.cs" with member "Bar" gives
                // "Foo.Bar".
                var componentName = callerName.Substring(callerName.LastIndexOf('\\') + 1);
                if (componentName.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
                {
                    componentName = componentName.Substring(0, componentName.Length - 3);
                }

                return componentName + "." + member;
            }
        }
    }
}
