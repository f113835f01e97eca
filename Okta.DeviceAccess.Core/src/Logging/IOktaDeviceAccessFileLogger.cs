/*
 * Extends the SDK's ILogger with disposal and level-specific write methods. The compiler fills the
 * caller-info attributes with the calling file path and member name, so callers usually pass just
 * the message and an optional exception. Generic overloads also attach a typed property to the
 * message.
 */
using System;
using System.Runtime.CompilerServices;
using Okta.Devices.SDK;

namespace Okta.DeviceAccess.Core.Logging
{
    public interface IOktaDeviceAccessFileLogger : ILogger, IDisposable
    {
        /// <summary>
        /// The directory this logger writes to.
        /// </summary>
        string LogDirectory { get; }

        void WriteInfo(string message,
            [CallerFilePath] string fileName = "",
            [CallerMemberName] string memberName = "");

        void WriteWarning(string message,
            [CallerFilePath] string fileName = "",
            [CallerMemberName] string memberName = "");

        void WriteError(string message,
            Exception exception = null,
            [CallerFilePath] string fileName = "",
            [CallerMemberName] string memberName = "");

        void WriteCritical(string message,
            Exception exception = null,
            [CallerFilePath] string fileName = "",
            [CallerMemberName] string memberName = "");

        void WriteVerbose(string message,
            [CallerFilePath] string fileName = "",
            [CallerMemberName] string memberName = "");

        /// <summary>
        /// If TProperty is string, a call with two string arguments binds to the non-generic
        /// WriteInfo instead, and the second string becomes fileName. Give the type argument
        /// explicitly to reach this overload.
        /// </summary>
        void WriteInfo<TProperty>(TProperty messageProperty,
            string message,
            [CallerFilePath] string fileName = "",
            [CallerMemberName] string memberName = "");

        void WriteError<TProperty>(TProperty messageProperty,
            string message,
            Exception exception = null,
            [CallerFilePath] string fileName = "",
            [CallerMemberName] string memberName = "");

        void WriteDebug(string message,
            [CallerFilePath] string fileName = "",
            [CallerMemberName] string memberName = "");
    }
}
