using System.Diagnostics;
using Okta.DeviceAccess.Core.Configuration;

namespace Okta.DeviceAccess.Core.Logging
{
    /// <summary>
    /// Writes entries to the EventLogName log under the EventLogSource source of ILogConfiguration.
    /// </summary>
    public class OktaDeviceAccessEventLogger : IOktaDeviceAccessEventLogger
    {
        private readonly ILogConfiguration logConfiguration;

        public OktaDeviceAccessEventLogger(ILogConfiguration logConfiguration)
        {
            this.logConfiguration = logConfiguration;
        }

        public void WriteInformation(string message)
        {
            this.Write(message, EventLogEntryType.Information);
        }

        public void WriteWarning(string message)
        {
            this.Write(message, EventLogEntryType.Warning);
        }

        public void WriteError(string message)
        {
            this.Write(message, EventLogEntryType.Error);
        }

        private void Write(string message, EventLogEntryType entryType)
        {
            using (var eventLog = new EventLog(this.logConfiguration.EventLogName) { Source = this.logConfiguration.EventLogSource })
            {
                eventLog.WriteEntry(message, entryType);
            }
        }
    }
}
