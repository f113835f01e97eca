using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Okta.Devices.SDK.Extensions
{
    /// <summary>
    /// Argument checks and exception classification shared across the SDK.
    /// </summary>
    public static class ValidationExtensions
    {
        /// <summary>
        /// Throws when the value is null.
        /// </summary>
        /// <typeparam name="T">The value type.</typeparam>
        /// <param name="value">The value to check.</param>
        /// <param name="name">The argument name reported in the exception.</param>
        /// <returns>The value itself.</returns>
        /// <exception cref="ArgumentNullException">The value is null.</exception>
        public static T EnsureNotNull<T>(this T value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }

            return value;
        }

        /// <summary>
        /// Throws when the string is null, empty or only white space.
        /// </summary>
        /// <param name="value">The string to check.</param>
        /// <param name="name">The argument name reported in the exception.</param>
        public static void EnsureNotNullOrBlank(this string value, string name)
        {
            value.EnsureNotNull(name);

            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("Value cannot be empty or white space.", name);
            }
        }

        /// <summary>
        /// Throws when the string is null or empty.
        /// </summary>
        /// <param name="value">The string to check.</param>
        /// <param name="name">The argument name reported in the exception.</param>
        public static void EnsureNotNullOrEmpty(this string value, string name)
        {
            value.EnsureNotNull(name);

            if (value.Length == 0)
            {
                throw new ArgumentException("Value cannot be empty.", name);
            }
        }

        /// <summary>
        /// Throws when the value equals the default of its type, such as 0 or an enum's zero member.
        /// </summary>
        /// <typeparam name="T">The value type.</typeparam>
        /// <param name="value">The value to check.</param>
        /// <param name="name">The argument name reported in the exception.</param>
        public static void EnsureNotDefault<T>(this T value, string name)
        {
            if (EqualityComparer<T>.Default.Equals(value, default(T)))
            {
                throw new ArgumentException($"Value cannot be {value}.", name);
            }
        }

        /// <summary>
        /// Throws when the value is null or does not meet the condition.
        /// </summary>
        /// <typeparam name="T">The value type.</typeparam>
        /// <param name="value">The value to check.</param>
        /// <param name="condition">The condition the value must meet.</param>
        /// <param name="name">The argument name reported in the exception.</param>
        public static void EnsureValue<T>(this T value, Func<T, bool> condition, string name)
        {
            value.EnsureNotNull(name);

            if (!condition(value))
            {
                throw new ArgumentException("Value is not valid.", name);
            }
        }

        /// <summary>
        /// Gets whether the sequence is not null and holds at least one item.
        /// </summary>
        /// <typeparam name="T">The item type.</typeparam>
        /// <param name="items">The sequence.</param>
        /// <returns>True if there is at least one item.</returns>
        public static bool HasItems<T>(this IEnumerable<T> items)
        {
            return items != null && items.Any();
        }

        /// <summary>
        /// Gets whether the exception leaves the process in a state that no handler should swallow.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <returns>True for critical exceptions, which callers let pass.</returns>
        public static bool IsCritical(this Exception exception)
        {
            return exception is OutOfMemoryException
                || exception is StackOverflowException
                || exception is AccessViolationException
                || exception is ThreadAbortException
                || exception is OktaCriticalRuntimeException;
        }

        /// <summary>
        /// Unwraps an <see cref="AggregateException"/> holding one exception into that exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <returns>The single inner exception, the flattened aggregate when it holds several, or the exception itself.</returns>
        public static Exception FlattenException(this Exception exception)
        {
            if (exception is AggregateException aggregate)
            {
                var flattened = aggregate.Flatten();
                return flattened.InnerExceptions.Count == 1 ? flattened.InnerExceptions[0] : flattened;
            }

            return exception;
        }
    }
}
