/*
 * Creates the "Okta Device Access" event log with a "BraviVik" source when that log does not
 * exist, then hands a new BraviVik instance to the service control manager.
 */
using System.Diagnostics;
using System.ServiceProcess;
using Okta.Devices.SDK.Win32;

namespace Okta.IdentityService.Service
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main(string[] args)
        {
            if (!EventLog.Exists("Okta Device Access"))
            {
                EventViewerLogger.Configure(
                    "BraviVik",
                    "Okta Device Access");
            }

            ServiceBase.Run(
                new BraviVik());
        }
    }
}
