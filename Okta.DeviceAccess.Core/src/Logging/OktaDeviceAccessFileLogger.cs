using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Okta.DeviceAccess.Core.Configuration;
using Okta.Devices.SDK;

namespace Okta.DeviceAccess.Core.Logging
{
    /// <summary>
    /// Appends log lines to FileLogName in FileLogFolder, keeping the lines up to the configured
    /// LogLevel. The file stays open until Dispose; lines written after Dispose are dropped.
    /// </summary>
    public class OktaDeviceAccessFileLogger : IOktaDeviceAccessFileLogger
    {
        private const string LogFileExtension = ".log";

        private readonly object writeLock = new object();
        private readonly ILogConfiguration logConfiguration;
        private StreamWriter writer;

        public OktaDeviceAccessFileLogger(ILogConfiguration logConfiguration)
        {
            this.logConfiguration = logConfiguration;
            this.LogDirectory = logConfiguration.FileLogFolder;
            var logFilePath = Path.Combine(this.LogDirectory, logConfiguration.FileLogName + LogFileExtension);
            // Shared for reading, so the log can be read while the service runs.
            this.writer = new StreamWriter(new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
            {
                AutoFlush = true
            };
        }

        public string LogDirectory { get; }

        public void WriteInfo(string message, [CallerFilePath] string fileName = "", [CallerMemberName] string memberName = "")
        {
            this.Write(LogLevel.Info, GetComponent(fileName, memberName), message);
        }

        public void WriteWarning(string message, [CallerFilePath] string fileName = "", [CallerMemberName] string memberName = "")
        {
            this.Write(LogLevel.Warning, GetComponent(fileName, memberName), message);
        }

        public void WriteError(string message, Exception exception = null, [CallerFilePath] string fileName = "", [CallerMemberName] string memberName = "")
        {
            this.Write(LogLevel.Error, GetComponent(fileName, memberName), message, exception);
        }

        public void WriteCritical(string message, Exception exception = null, [CallerFilePath] string fileName = "", [CallerMemberName] string memberName = "")
        {
            this.Write(LogLevel.Critical, GetComponent(fileName, memberName), message, exception);
        }

        /// <summary>
        /// Verbose lines are kept at the Debug level, the most detailed one.
        /// </summary>
        public void WriteVerbose(string message, [CallerFilePath] string fileName = "", [CallerMemberName] string memberName = "")
        {
            this.Write(LogLevel.Debug, GetComponent(fileName, memberName), message);
        }

        public void WriteInfo<TProperty>(TProperty messageProperty, string message, [CallerFilePath] string fileName = "", [CallerMemberName] string memberName = "")
        {
            this.Write(LogLevel.Info, GetComponent(fileName, memberName), $"{message} {messageProperty}");
        }

        public void WriteError<TProperty>(TProperty messageProperty, string message, Exception exception = null, [CallerFilePath] string fileName = "", [CallerMemberName] string memberName = "")
        {
            this.Write(LogLevel.Error, GetComponent(fileName, memberName), $"{message} {messageProperty}", exception);
        }

        public void WriteDebug(string message, [CallerFilePath] string fileName = "", [CallerMemberName] string memberName = "")
        {
            this.Write(LogLevel.Debug, GetComponent(fileName, memberName), message);
        }

        /// <inheritdoc />
        void ILogger.WriteInfo(string component, string message)
        {
            this.Write(LogLevel.Info, component, message);
        }

        /// <inheritdoc />
        void ILogger.WriteWarning(string component, string message)
        {
            this.Write(LogLevel.Warning, component, message);
        }

        /// <inheritdoc />
        void ILogger.WriteError(string component, string message)
        {
            this.Write(LogLevel.Error, component, message);
        }

        /// <inheritdoc />
        void ILogger.WriteDebug(string component, string message)
        {
            this.Write(LogLevel.Debug, component, message);
        }

        public void Dispose()
        {
            lock (this.writeLock)
            {
                this.writer?.Dispose();
                this.writer = null;
            }
        }

        private static string GetComponent(string fileName, string memberName)
        {
            return $"{Path.GetFileNameWithoutExtension(fileName)}.{memberName}";
        }

        private void Write(LogLevel level, string component, string message, Exception exception = null)
        {
            // A lower level is more severe; None turns logging off.
            if (level > this.logConfiguration.LogLevel)
            {
                return;
            }

            var line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{Thread.CurrentThread.ManagedThreadId}] {component}: {message}";
            if (exception != null)
            {
                line += Environment.NewLine + exception;
            }

            lock (this.writeLock)
            {
                this.writer?.WriteLine(line);
            }
        }
    }
}
