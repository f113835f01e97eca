/*
 * Starts and stops BraviVik in-process through StartableBraviVik, which calls the protected
 * OnStart and OnStop directly. The tests check the file log lines of one run, read from an offset
 * with shared access, and they check whether a stop keeps or removes the storage folder and
 * registry key, depending on the uninstall cleanup. Another check holds the logon pipe so the
 * service cannot take it, to see that start still returns and that the listener takes the pipe
 * later. The collection runs with parallelization disabled.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Okta.DeviceAccess.Installer.CustomActions;
using Okta.IdentityService.Service;
using Xunit;

namespace Security.Tests.Service
{
    /// <summary>
    /// BraviVik builds the service's own container in OnStart, so these tests run apart from the
    /// other service tests and from each other.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class ServiceStartStopCollection
    {
        public const string Name = "Service start and stop";
    }

    [Collection(ServiceStartStopCollection.Name)]
    public class ServiceStartStopTests
    {
        /// <summary>
        /// The key the uninstall test expects the cleanup and stop to remove.
        /// </summary>
        private const string RegistryPath = @"Software\Okta\Okta Device Access";

        private static readonly string StorageFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Okta Device Access");

        [Fact]
        public void StopWithoutCleanupRequestKeepsTheStorageFolder()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(RegistryPath))
            {
                // The false argument means no exception is thrown if the value is absent; with it
                // gone, the stop is a plain stop without cleanup.
                key.DeleteValue("CleanupRequest", false);
            }

            // The file log lies in the storage folder; only the lines of this run are read.
            var logPath = Path.Combine(StorageFolder, "Logs", "OktaDeviceAccessLog.log");
            // The current length of the log, or 0 if there is none yet, is where this run's lines
            // begin.
            var logStart = File.Exists(logPath) ? new FileInfo(logPath).Length : 0;

            var service = new StartableBraviVik();
            service.Start();
            service.Stop();

            var log = ReadShared(logPath, logStart);
            Assert.Contains("Successfully started BraviVik.", log);
            Assert.Contains("Successfully stopped BraviVik.", log);
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(RegistryPath));
        }

        [Fact]
        public void StopAfterUninstallCleanupRemovesTheStorageFolderAndTheRegistryKey()
        {
            var service = new StartableBraviVik();
            service.Start();
            Assert.True(Directory.Exists(StorageFolder));

            // The cleanup runs before the stop, so it is the stop that must remove the folder and
            // key.
            var result = CustomActions.UninstallCleanup(Session.FromHandle((IntPtr)1, false));
            service.Stop();

            Assert.Equal(ActionResult.Success, result);
            Assert.False(Directory.Exists(StorageFolder));
            Assert.Null(Registry.LocalMachine.OpenSubKey(RegistryPath));
        }

        [Fact]
        public void StartWhileTheLogonPipeIsTakenReturnsAndTheListenerTakesThePipeOnceItIsFree()
        {
            var service = new StartableBraviVik();
            // The single allowed instance of the pipe is held here, so the service cannot create
            // its own while this block runs.
            using (new NamedPipeServerStream("OktaDeviceAccessPipe", PipeDirection.InOut, 1))
            {
                var start = Task.Run(() => service.Start());
                // Start must return within ten seconds even though the pipe is taken.
                Assert.Same(start, Task.WhenAny(start, Task.Delay(TimeSpan.FromSeconds(10))).Result);
            }

            using (var client = new NamedPipeClientStream(".", "OktaDeviceAccessPipe", PipeDirection.InOut))
            {
                // Connects within 15 seconds only if the listener has created the pipe after the
                // test's server was disposed.
                client.Connect(15000);
            }

            service.Stop();
        }

        private static string ReadShared(string path, long offset)
        {
            // Sharing read, write and delete lets the service keep writing the log while it is
            // read.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                // The position is set before the reader has read anything, so its buffer starts at
                // the offset.
                stream.Position = offset;
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Reaches the protected OnStart and OnStop that the service controller calls.
        /// </summary>
        private sealed class StartableBraviVik : BraviVik
        {
            /// <summary>
            /// The service controller would pass start arguments; an empty array stands for none.
            /// </summary>
            public void Start() => this.OnStart(new string[0]);

            public void Stop() => this.OnStop();
        }
    }
}
