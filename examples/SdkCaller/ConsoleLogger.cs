using System;
using Okta.Devices.SDK;

namespace SdkCaller
{
    /// <summary>
    /// The application's logger: writes the SDK's log lines at or above its level to the error output.
    /// </summary>
    internal class ConsoleLogger : ConfigurableLogger
    {
        public ConsoleLogger(LogLevel logLevel)
            : base(logLevel)
        {
        }

        protected override void WriteLog(LogLevel logLevel, string component, string message)
        {
            Console.Error.WriteLine($"  [sdk {logLevel}] {component}: {message}");
        }
    }
}
