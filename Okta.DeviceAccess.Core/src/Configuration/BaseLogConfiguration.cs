/*
 * Supplies shared log settings to subclasses, which only name the event log source. The event log
 * name is the application name and the level is always Debug. File logs go to a Logs folder under
 * local application data, for example %LOCALAPPDATA%\Okta Device Access\Logs. FileLogFolder builds
 * and creates that folder on its first read, then keeps it cached.
 */
using Microsoft.Win32;
using Okta.DeviceAccess.Core.Registry;
using Okta.Devices.SDK;
using System;
using System.Diagnostics;
using System.IO;

namespace Okta.DeviceAccess.Core.Configuration
{
    public abstract class BaseLogConfiguration : ILogConfiguration
    {
        private const string ApplicationName = "Okta Device Access";
        private const string LogsFolderName = "Logs";
        private const string logsFileName = "OktaDeviceAccessLog";
        private string logFolder;

        public abstract string EventLogSource { get; }

        public string EventLogName => ApplicationName;

        public LogLevel LogLevel => LogLevel.Debug;

        public string FileLogName => logsFileName; 

        public string FileLogFolder
        {
            get
            {
                // The folder is checked and created only on the first read, so a folder deleted
                // later is not recreated by this instance.
                if (logFolder == null)
                {
                    EnsureFileLogFolder(out logFolder);
                }

                return logFolder;
            }
        }

        private static void EnsureFileLogFolder(out string path)
        {
            path = Path.Combine(BaseFolder, LogsFolderName);

            // Ensure folder exists.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
        private static string BaseFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ApplicationName);
    }
}
