/*
 * Checks the file logger, the path from finished activities to analytics lines in the log, and the
 * timing and nesting of SDK telemetry operations. Each test instance gets its own temporary log
 * folder from TestLogConfiguration; the file logger writes there and Dispose deletes it. The
 * activity test reads the log while the logger still has it open, so it polls with WaitForLog
 * until the expected analytics lines appear. The SDK tests give a TelemetryContext an in-memory
 * logger and an OperationTracker, which queues each finished operation for the assertions.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Okta.DeviceAccess.Core.Configuration;
using Okta.DeviceAccess.Core.Logging;
using Okta.DeviceAccess.Core.Telemetry;
using Okta.Devices.SDK;
using Okta.Devices.SDK.Telemetry;
using Xunit;

namespace Security.Tests.Core
{
    public class LoggingAndTelemetryTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh temporary folder
        /// and no test sees another's log file.
        /// </summary>
        private readonly TestLogConfiguration configuration = new TestLogConfiguration();

        public void Dispose()
        {
            // Recursive delete, because the logger leaves its log file inside the folder.
            Directory.Delete(this.configuration.FileLogFolder, true);
        }

        [Fact]
        public void FileLoggerLinesLandInItsFolder()
        {
            // The log is read only after this block has disposed the logger.
            using (var logger = new OktaDeviceAccessFileLogger(this.configuration))
            {
                logger.WriteInfo("Starting BraviVik...");
                ((ILogger)logger).WriteError("Storage", "Failed to save factor to storage.");
            }

            // Single also asserts that the logger made exactly one file in the folder.
            var log = File.ReadAllText(Directory.GetFiles(this.configuration.FileLogFolder).Single());
            Assert.Contains("[Info]", log);
            // The info line carries the calling class and method ahead of the message.
            Assert.Contains("LoggingAndTelemetryTests.FileLoggerLinesLandInItsFolder: Starting BraviVik...", log);
            Assert.Contains("[Error] [", log);
            Assert.Contains("Storage: Failed to save factor to storage.", log);
        }

        [Fact]
        public void FinishedActivitiesReachAnalyticsAsSucceededAndFailedEventsAlsoWhenTheyOverlap()
        {
            using (var logger = new OktaDeviceAccessFileLogger(this.configuration))
            {
                // The analytics manager writes its events through the same file logger, so the
                // analytics events end up in the log file that WaitForLog reads.
                var activityManager = new ActivityManager(new AnalyticsManager(logger), logger);
                // The true argument is what makes only this event show LocalReport=True; the
                // activities started without it log LocalReport=False.
                var succeeded = activityManager.StartActivity(ActivityType.Authentication, true, ("SessionId", "s1"));
                activityManager.EndActivity(succeeded, ActivityStatus.Succeeded);
                var failed = activityManager.StartActivity(ActivityType.Enrollment);
                activityManager.EndActivity(failed, ActivityStatus.Failed, ("ErrorMessage", "denied"));
                // Outer stays open while inner starts and ends, so two activities overlap; both
                // must still be reported.
                var outer = activityManager.StartActivity(ActivityType.Authentication);
                var inner = activityManager.StartActivity(ActivityType.Enrollment, false, ("SessionId", "s2"));
                activityManager.EndActivity(inner, ActivityStatus.Succeeded);
                activityManager.EndActivity(outer, ActivityStatus.Failed);

                // Each event name is the activity type followed by the final status, for example
                // Enrollment plus Failed gives EnrollmentFailed.
                var log = this.WaitForLog(logger, "AuthenticationSucceeded", "EnrollmentFailed", "EnrollmentSucceeded", "AuthenticationFailed");
                Assert.Contains("Analytics event AuthenticationSucceeded LocalReport=True SessionId=s1", log);
                // Properties passed to EndActivity appear in the event just as those passed to
                // StartActivity do.
                Assert.Contains("Analytics event EnrollmentFailed LocalReport=False ErrorMessage=denied", log);
                Assert.Contains("Analytics event EnrollmentSucceeded LocalReport=False SessionId=s2", log);
                Assert.Contains("Analytics event AuthenticationFailed LocalReport=False", log);
                // Disposed inside the using block so the activity manager is finished before the
                // logger it writes through is closed.
                activityManager.Dispose();
            }
        }

        [Fact]
        public void SdkTimedOperationThatIsPausedResumesOnStartAndStillEnds()
        {
            var tracker = new OperationTracker();
            // Timed operations can be paused and restarted; each transition returns whether it
            // changed anything.
            var operation = new TelemetryContext(new InMemoryLogger(100), tracker).StartTimedOperation("Pairing");

            Assert.True(operation.Pause());
            // A second pause on an already paused operation returns false.
            Assert.False(operation.Pause());
            Assert.True(operation.Start());
            // End succeeds on an operation that was paused and then restarted, and it stops
            // tracking.
            Assert.True(operation.End());
            Assert.False(operation.IsTracking);
        }

        [Fact]
        public async Task SdkOperationsOfConcurrentChildTasksAllEndAndLeaveTheParentCurrent()
        {
            var logger = new InMemoryLogger(100000);
            var tracker = new OperationTracker();
            var context = new TelemetryContext(logger, tracker);
            using (context.StartOperation("Parent"))
            {
                // Four thread-pool tasks start and end operations at the same time, all under the
                // context's current operation.
                await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => Task.Run(() =>
                {
                    for (var i = 0; i < 2000; i++)
                    {
                        context.StartOperation("Child").Dispose();
                    }
                })));
                context.StartOperation("Last").Dispose();
            }

            // 4 tasks times 2000 children gives 8000, plus Parent and Last makes 8002.
            // TrackOperation and TrackScenario both enqueue, so both kinds count.
            Assert.Equal(8002, tracker.Operations.Count);
            // Checks that no ended operation was logged as unknown to the context.
            Assert.DoesNotContain("unknown operation", logger.ToString());
            // Last's path shows that Parent was still the current operation once all the child
            // tasks had finished.
            Assert.Contains(tracker.Operations, x => x.Name == "Last" && x.Path == "Parent/Last");
        }

        /// <summary>
        /// The exporter reports finished activities on the thread pool.
        /// </summary>
        private string WaitForLog(IOktaDeviceAccessFileLogger logger, params string[] expected)
        {
            // Opens the folder's only file, the same one the logger is writing to.
            var logFile = Directory.GetFiles(logger.LogDirectory).Single();
            var log = string.Empty;
            // Log starts empty, so the first check fails and at least one read is made, unless no
            // strings are expected. At most 100 tries 50 ms apart, about five seconds. The last
            // text read is returned even if strings are still missing, so the caller's assertions
            // fail and show it.
            for (var attempt = 0; attempt < 100 && !expected.All(log.Contains); attempt++)
            {
                Thread.Sleep(50);
                // FileShare.ReadWrite lets the file be opened while the logger still holds it for
                // writing.
                using (var reader = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    log = reader.ReadToEnd();
                }
            }

            return log;
        }

        /// <summary>
        /// Records operations for the assertions and ignores events and error reports.
        /// </summary>
        private sealed class OperationTracker : ITelemetryTracker
        {
            /// <summary>
            /// A concurrent queue, because the child tasks in the concurrency test end operations
            /// on several threads at once.
            /// </summary>
            public ConcurrentQueue<ITelemetryOperationData> Operations { get; } = new ConcurrentQueue<ITelemetryOperationData>();

            public void TrackEvent(ITelemetryEventData telemetryEvent)
            {
            }

            public void TrackOperation(ITelemetryOperationData telemetryOperation) => this.Operations.Enqueue(telemetryOperation);

            public void TrackScenario(ITelemetryOperationData telemetryOperation) => this.Operations.Enqueue(telemetryOperation);

            public void TrackError(ITelemetryErrorReport telemetryErrorReport)
            {
            }
        }

        private sealed class TestLogConfiguration : ILogConfiguration
        {
            public string EventLogName => "Security.Tests";

            public string EventLogSource => "Security.Tests";

            public LogLevel LogLevel => LogLevel.Info;

            /// <summary>
            /// The initializer runs once per instance. It creates a folder under the temp path
            /// whose name is a fresh GUID in "N" format, 32 hex digits with no dashes, and keeps
            /// its full path.
            /// </summary>
            public string FileLogFolder { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"))).FullName;

            public string FileLogName => "OktaDeviceAccessLog";
        }
    }
}
