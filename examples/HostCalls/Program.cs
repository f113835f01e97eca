using System;
using Microsoft.Deployment.WindowsInstaller;
using Okta.DeviceAccess.Installer.CustomActions;

namespace HostCalls
{
    /// <summary>
    /// Does the part of Windows Installer: runs 001's uninstall custom action, which asks the
    /// service to clean up at its next stop.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // A non-zero handle stands for the installer's session; the action touches it only to log a failure.
            var result = CustomActions.UninstallCleanup(Session.FromHandle((IntPtr)1, false));
            Console.WriteLine($"UninstallCleanup: {result}");
        }
    }
}
