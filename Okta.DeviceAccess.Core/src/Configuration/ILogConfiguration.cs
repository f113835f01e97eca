/*
 * Describes where logging goes and at what level: an event log name and source, and a folder and
 * file name for file logs.
 */
using Microsoft.Win32;
using Okta.DeviceAccess.Core.Registry;
using Okta.Devices.SDK;

namespace Okta.DeviceAccess.Core.Configuration
{
    public interface ILogConfiguration
    {
        string EventLogName { get; }
        string EventLogSource { get; }
        LogLevel LogLevel { get; }
        string FileLogFolder { get;}
        string FileLogName { get; }
    }
}
