using System;

namespace Okta.Devices.SDK.Extensions
{
    /// <summary>
    /// Reporting through the SDK's global logger and telemetry.
    /// </summary>
    public static partial class TelemetryExtensions
    {
        /// <summary>
        /// Logs a message at the given level and reports it to telemetry with its exception.
        /// Neither may fail the caller, who has already handled the error: a logger or telemetry
        /// that is missing or throws is passed over.
        /// </summary>
        /// <param name="level">The level to log at.</param>
        /// <param name="component">The reporting component.</param>
        /// <param name="message">The message.</param>
        /// <param name="ex">The exception behind the message.</param>
        public static void TryLogAndReportWarning(LogLevel level, string component, string message, Exception ex)
        {
            try
            {
                OktaAuthenticator.Logger?.Write(level, component, message);
                OktaAuthenticator.Telemetry?.ReportError(message, ex, (nameof(component), component));
            }
            catch (Exception e) when (!e.IsCritical())
            {
                // Nothing else is left to report the failure to.
            }
        }
    }
}
