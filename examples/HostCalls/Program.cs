using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using Microsoft.Deployment.WindowsInstaller;
using Okta.DeviceAccess.Core.Configuration;
using Okta.DeviceAccess.Core.Logging;
using Okta.DeviceAccess.Installer.CustomActions;
using Okta.IdentityService.Injector;
using Okta.IdentityService.Service;

namespace HostCalls
{
    /// <summary>
    /// Does the part of the Windows hosts that call into the product: Windows Installer runs 001's
    /// uninstall custom action; with "session", the service control manager starts the service,
    /// delivers a session change to it and stops it.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "session")
            {
                ChangeSession(SessionChangeReason.SessionLock, 1);
                return;
            }

            // A non-zero handle stands for the installer's session; the action touches it only to log a failure.
            var result = CustomActions.UninstallCleanup(Session.FromHandle((IntPtr)1, false));
            Console.WriteLine($"UninstallCleanup: {result}");
        }

        /// <summary>
        /// Calls the service as the SCM does and prints the file log lines of its session change
        /// handling.
        /// </summary>
        private static void ChangeSession(SessionChangeReason reason, int sessionId)
        {
            var service = new BraviVik();
            Call(service, "OnStart", new object[] { new string[0] });

            var logConfiguration = OktaDeviceAccessContainer.GetInstance<ILogConfiguration>();
            var logPath = Path.Combine(logConfiguration.FileLogFolder, logConfiguration.FileLogName + ".log");
            var logStart = new FileInfo(logPath).Length;

            // SessionChangeDescription has no public constructor: the SCM's notification fills it.
            var description = Activator.CreateInstance(typeof(SessionChangeDescription), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { reason, sessionId }, null);
            Call(service, "OnSessionChange", description);

            using (var log = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(log))
            {
                log.Position = logStart;
                Console.WriteLine($"{reason} of session {sessionId}:");
                Console.WriteLine(reader.ReadToEnd());
            }

            Call(service, "OnStop");
        }

        private static void Call(ServiceBase service, string method, params object[] arguments)
        {
            typeof(BraviVik).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, arguments);
        }
    }
}
