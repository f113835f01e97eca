/*
 * Runs as a Windows service that starts two interprocess listeners on start, stops them on stop,
 * and records per-user session lock times from session events. Unlock, logon or console connect
 * resets a shared screen-saver timestamp to DateTime.MaxValue and starts a background poll that
 * checks for a screen-saver process every two minutes. The poll ends once that timestamp leaves
 * MaxValue, whether the poll set it or a lock or logoff did. On lock, the time the screen saver
 * was seen, if any, becomes the user's lock time; otherwise the current time does. On stop, a
 * CleanupRequest registry value of 1 deletes the storage folder and the service's registry key.
 */
using Microsoft.Win32;
using Okta.DeviceAccess.Core.Configuration;
using Okta.DeviceAccess.Core.Helpers;
using Okta.DeviceAccess.Core.Logging;
using Okta.DeviceAccess.Core.Registry;
using Okta.DeviceAccess.Core.Telemetry;
using Okta.Devices.SDK;
using Okta.IdentityService.Helpers;
using Okta.IdentityService.InterprocessCommunication;
using Okta.IdentityService.Injector;
using Okta.IdentityService.Interop;
using Okta.IdentityService.Storage;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace Okta.IdentityService.Service
{
    public class BraviVik : ServiceBase
    {
        #region Data Members

        /// <summary>
        /// Assigned in OnStart and null before that, which is why the crash handlers below use
        /// null-conditional calls.
        /// </summary>
        private IOktaDeviceAccessFileLogger logger = null;
        private IAnalyticsManager analyticsManager = null;
        private IOktaDeviceAccessEventLogger eventLogger = null;
        /// <summary>
        /// UTC time a screen saver was last seen, or the time of the last lock or logoff;
        /// DateTime.MaxValue means nothing seen since the last unlock or logon, and it keeps the
        /// poll looping.
        /// </summary>
        private DateTime lastScreenSaverLaunchTime;
        /// <summary>
        /// Set while a poll loop is active, so a second call returns at once instead of starting a
        /// parallel loop.
        /// </summary>
        private bool isScreenSaverMonitorRunning = false;
        /// <summary>
        /// Maps a session id to the last non-blank username seen at unlock, logon or connect, so
        /// that lock and logoff can still name the user when the lookup comes back blank; entries
        /// are overwritten and never removed.
        /// </summary>
        private IDictionary<int, string> userSessionTracker = null;
        private IContainer components = null;

        #endregion

        /// <summary>
        /// Constructor to initialize service name
        /// </summary>
        public BraviVik()
        {
            this.InitializeComponent();
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnObservedTaskException;
            // Without this flag the service control manager does not deliver session events to
            // OnSessionChange.
            CanHandleSessionChangeEvent = true;
            // Starts in the "no screen saver seen" state.
            lastScreenSaverLaunchTime = DateTime.MaxValue;
            userSessionTracker = new Dictionary<int, string>();
        }

        /// <summary>
        /// Monitor screen saver launches for lock times.
        /// </summary>
        /// <returns> A Task. </returns>
        private async Task MonitorScreenSaverLaunch()
        {
            if (isScreenSaverMonitorRunning)
            {
                logger.WriteInfo("Screen Saver monitor already running.");
                return;
            }

            isScreenSaverMonitorRunning = true;
            try
            {
                // The exit test runs after the two-minute delay, so the loop always waits once
                // more after a detection or after a lock or logoff sets the timestamp.
                do
                {
                    // Takes only the first running process whose name ends in ".scr"; if there is
                    // none, this pass records nothing.
                    var scrSaverProc = Process.GetProcesses().Where(x => x.ProcessName.EndsWith(".scr")).FirstOrDefault();
                    if (scrSaverProc != null)
                    {
                        try
                        {
                            // MainModule can throw for a process the service cannot open; the
                            // throw happens before the timestamp is set, so that pass counts as no
                            // detection and polling continues.
                            logger.WriteInfo($"Found ScreenSaver={scrSaverProc.ProcessName} {scrSaverProc.Id} {scrSaverProc.SessionId} {scrSaverProc?.MainModule.FileName}");
                            // Moving the timestamp off MaxValue is what ends the loop.
                            lastScreenSaverLaunchTime = DateTime.UtcNow;
                            scrSaverProc.Dispose();
                        }
                        catch (Exception ex)
                        {
                            this.logger.WriteInfo($"failure during screen saver monitor job {ex}");
                        }
                    }
                    //wait for 2 mins
                    await Task.Delay(120 * 1000);
                } while (lastScreenSaverLaunchTime == DateTime.MaxValue);
            }
            finally
            {
                logger.WriteInfo("Shutting Screen Saver Monitor job.");
                // Reset in finally so that a later logon can start a new poll even if the loop
                // threw.
                isScreenSaverMonitorRunning = false;
            }
        }

        /// <summary>
        /// This function is called by SCM whenever a user logs in/out or switches user
        /// </summary>
        /// <param name="changeDescription">SessionChangeDescription provided by SCM for the session change</param>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            try
            {
                base.OnSessionChange(changeDescription);
                // Looked up once for every event, before the reason is known, so lock and logoff
                // can fall back to the tracked name.
                var username = NativeMethods.GetUsername(changeDescription.SessionId, true);

                switch (changeDescription.Reason)
                {
                    case SessionChangeReason.SessionUnlock:
                    case SessionChangeReason.SessionLogon:
                    case SessionChangeReason.ConsoleConnect:
                        // Marks the machine as having an active session by clearing any earlier
                        // logoff time.
                        UserPolicyRegistryStorage.SessionLogOffTime = DateTime.MaxValue;
                        if(!string.IsNullOrWhiteSpace(username))
                        {
                            userSessionTracker[changeDescription.SessionId] = username;
                        }
                        logger.WriteInfo($"SessionChange: Starting screenSaver Monitor event. SessionChangeType={changeDescription.Reason} SessionId={changeDescription.SessionId}");

                        // If a poll is already running, this reset keeps it polling and the newly
                        // queued task returns at its guard; the task is not awaited.
                        lastScreenSaverLaunchTime = DateTime.MaxValue;
                        Task.Run(() => MonitorScreenSaverLaunch());
                        break;
                    case SessionChangeReason.SessionLock:
                    case SessionChangeReason.SessionLogoff:
                        // Fallback for a lock or logoff whose session no longer resolves to a
                        // name.
                        if(string.IsNullOrWhiteSpace(username) &&  userSessionTracker.ContainsKey(changeDescription.SessionId))
                        {
                            username = userSessionTracker[changeDescription.SessionId];
                        }
                        logger.WriteInfo($"SessionChange type={changeDescription.Reason} SessionId={changeDescription.SessionId}");
                        // Names that fail IsDownlevelFormat get no per-user storage; a logoff of
                        // such a session still stamps DateTime.MinValue as the logoff time.
                        if (!UserAccountName.IsDownlevelFormat(username))
                        {
                            logger.WriteInfo("No need to track SYSTEM account");
                            if (changeDescription.Reason == SessionChangeReason.SessionLogoff)
                            {
                                logger.WriteInfo("SessionChange: Setting logoff DateTime to Min value.");
                                UserPolicyRegistryStorage.SessionLogOffTime = DateTime.MinValue;
                            }

                            break;
                        }

                        var accountName = new UserAccountName(OktaDeviceAccessContainer.GetInstance<IMachineState>(), username);
                        var storage = OktaDeviceAccessContainer.GetInstance<IUserPoliciesStorage>();
                        // The storage must be initialized for this user's UPN before
                        // SessionLockTime is written below.
                        storage.InitUserPoliciesStorage(accountName.Upn);
                        if (changeDescription.Reason == SessionChangeReason.SessionLogoff)
                        {
                            // User is logging off.
                            storage.SessionLockTime = DateTime.MinValue;
                            // A logoff stores MinValue as the lock time instead of a real time;
                            // setting the timestamp to now also ends any running poll.
                            this.lastScreenSaverLaunchTime = DateTime.UtcNow;
                            break;
                        }

                        // Example: with a screen saver seen at 10:02 and a lock at 10:07, the lock
                        // time is 10:02; with no screen saver seen, it is 10:07. Resetting the
                        // timestamp to now then stops the poll.
                        storage.SessionLockTime = this.lastScreenSaverLaunchTime == DateTime.MaxValue ? DateTime.UtcNow : this.lastScreenSaverLaunchTime;
                        this.lastScreenSaverLaunchTime = DateTime.UtcNow;
                        break;
                    default:
                        // If we get other session events. Just ignore for now.
                        logger.WriteInfo($"SessionChange NoAction type={changeDescription.Reason} SessionId={changeDescription.SessionId}");
                        break;
                }
            }
            catch (Exception ex) when (!ex.IsCritical(logger))
            {
                // Catch all unhandled exceptions to ensure BraviVik will not crash due to background session monitoring failures.
                analyticsManager.TrackErrorWithLogging(ex, "Failed to update User SessionInfo.");
            }
        }

        /// <summary>
        /// Service start logic
        /// This method starts the listener to receive requests from CP
        /// </summary>
        /// <param name="args">Startup Arguments passed via Services custom console</param>
        protected override void OnStart(string[] args)
        {
            base.OnStart(args);
            // Kept outside the try so that a container failure propagates to the service control
            // manager; every GetInstance call in this class depends on it.
            OktaDeviceAccessContainer.InitializeInjector();

            try
            {
                logger = OktaDeviceAccessContainer.GetInstance<IOktaDeviceAccessFileLogger>();
                logger.WriteInfo("Starting BraviVik...");
                this.eventLogger = OktaDeviceAccessContainer.GetInstance<IOktaDeviceAccessEventLogger>();
                analyticsManager = OktaDeviceAccessContainer.GetInstance<IAnalyticsManager>();
                // Initialized before any TrackEvent or TrackError call.
                analyticsManager.Initialize();

                // Start interprocess communication listener
                var ipcListener = OktaDeviceAccessContainer.GetInstance<IOktaDeviceAccessLogonListener>();
                ipcListener.Start();
                var offlineFactorEnrollmentListener = OktaDeviceAccessContainer.GetInstance<IOfflineFactorManagementListener>();
                offlineFactorEnrollmentListener.Start();

                this.logger.WriteInfo("Successfully started BraviVik.");
                analyticsManager.TrackEvent(ServiceName + " started");
            }
            catch (Exception ex)
            {
                // Start failures are logged and reported but not rethrown, so the service stays in
                // the running state.
                this.logger.WriteError("Failed to start BraviVik", ex);
                analyticsManager.TrackError(ex);
            }
        }

        /// <summary>
        /// Service stop logic
        /// This method stops the listener to stop receiving requests from CP
        /// </summary>
        protected override void OnStop()
        {
            this.logger.WriteInfo("Stopping BraviVik...");

            // Stop interprocess communication listener
            var ipcListener = OktaDeviceAccessContainer.GetInstance<IOktaDeviceAccessLogonListener>();
            ipcListener.Stop();
            var offlineFactorEnrollmentListener = OktaDeviceAccessContainer.GetInstance<IOfflineFactorManagementListener>();
            offlineFactorEnrollmentListener.Stop();
            analyticsManager.TrackEvent(ServiceName + " stopped");
            this.logger.WriteInfo("Successfully stopped BraviVik.");

            var oktaDeviceAccessConfiguration = OktaDeviceAccessContainer.GetInstance<IOktaDeviceAccessConfiguration>();
            var registryHelper = OktaDeviceAccessContainer.GetInstance<IRegistryHelper>();
            // Read from HKLM under the configured registry path; null means the value is absent.
            var cleanupRequest = registryHelper.GetRegistryValue(Registry.LocalMachine, oktaDeviceAccessConfiguration.RegistryPath, "CleanupRequest");

            // Only a value that unboxes to the int 1 triggers cleanup.
            if (cleanupRequest != null && (int)cleanupRequest == 1)
            {
                try
                {
                    this.eventLogger.WriteInformation("Cleanup requested");
                    // The storage manager and file logger are disposed before the recursive
                    // delete, so their files in the storage folder are closed first; the file
                    // logger is not used after this point, and only the event logger reports
                    // results.
                    var storageManagementInstance = OktaDeviceAccessContainer.GetInstance<IStorageManager>() as SQLiteStorageManager;
                    storageManagementInstance.Dispose();
                    logger.Dispose();
                    System.IO.Directory.Delete(oktaDeviceAccessConfiguration.StorageFolder, true);
                }
                catch (Exception)
                {
                    this.eventLogger.WriteError("Cleanup error: could not delete app data");
                }

                // A separate try, so the registry key is still removed when the folder delete
                // fails.
                try
                {
                    // Deletes the whole key tree, including CleanupRequest itself, so the cleanup
                    // is not requested again on the next stop.
                    Registry.LocalMachine.DeleteSubKeyTree(oktaDeviceAccessConfiguration.RegistryPath);
                    this.eventLogger.WriteInformation("Cleanup complete");
                }
                catch
                {
                    this.eventLogger.WriteError("Cleanup error: could not delete registry key");
                }
            }
        }

        /// <summary>
        /// Handle unobserved task exceptions in the Service
        /// </summary>
        /// <param name="sender">The sender information of the event</param>
        /// <param name="e">The event information of the event</param>
        private void OnUnObservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // Flattening merges nested aggregate exceptions into one list before logging.
            var aggregateException = e.Exception.Flatten();
            this.logger?.WriteError("Detected a faulted task", aggregateException);
            this.analyticsManager?.TrackError(aggregateException, true, 1, false);
            // Marking the exception observed stops the runtime from escalating it.
            e.SetObserved();
        }

        /// <summary>
        /// Handle unhandled exceptions in the Service
        /// </summary>
        /// <param name="sender">The sender information of the event</param>
        /// <param name="e">The event information of the event</param>
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, so the cast may yield null, hence the
            // null-conditional Message.
            var exception = e.ExceptionObject as Exception;
            this.logger?.WriteCritical("Service crashing...", exception);
            // Writes to the event log as well, which still works when the file logger was never
            // created.
            this.eventLogger?.WriteError(ServiceName + " crashed: " + exception?.Message);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">Indication whether managed resources should be released.</param>
        protected override void Dispose(bool disposing)
        {
            // components is created in InitializeComponent; managed resources are released only on
            // an explicit dispose.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Service Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "BraviVik";
        }

        #endregion Service Designer generated code
    }
}
