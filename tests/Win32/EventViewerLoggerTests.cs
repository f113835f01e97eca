/*
 * Writes through EventViewerLogger into a file-backed event log kept in a temp folder for each
 * test. It reads the log back with EventLog to check level filtering, the message format and the
 * instance id.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Okta.Devices.SDK;
using Okta.Devices.SDK.Win32;
using Xunit;

namespace Security.Tests.Win32
{
    public class EventViewerLoggerTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "eventlog-" + Guid.NewGuid().ToString("N"));

        public EventViewerLoggerTests()
        {
            // Mono keeps the event log in files only when told where.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + this.folder);
        }

        [Fact]
        public void WarningIsWrittenAndDebugAboveTheLevelIsNot()
        {
            // Configure ties the source to the log before any logger writes to it.
            EventViewerLogger.Configure("OktaTestSource", "OktaTestLog");
            // At Info level the warning passes and the debug entry is dropped, which leaves
            // exactly one entry.
            using (var logger = new EventViewerLogger("OktaTestSource", "OktaTestLog", LogLevel.Info))
            {
                logger.WriteWarning("Enrollment", "key created");
                logger.WriteDebug("Enrollment", "details");
            }

            using (var log = new EventLog("OktaTestLog"))
            {
                var entry = Assert.Single(log.Entries.Cast<EventLogEntry>());
                Assert.Equal("Enrollment: key created", entry.Message);
                Assert.Equal(EventLogEntryType.Warning, entry.EntryType);
                // The instance id is 8100 plus the level's numeric value.
                Assert.Equal(8100 + (int)LogLevel.Warning, entry.InstanceId);
            }
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            // The folder is deleted recursively because it holds the log's files.
            Directory.Delete(this.folder, recursive: true);
        }
    }
}
