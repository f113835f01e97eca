/*
 * Writes plain messages to an event log at information, warning or error level.
 */
namespace Okta.DeviceAccess.Core.Logging
{
    public interface IOktaDeviceAccessEventLogger
    {
        void WriteInformation(string message);
        void WriteWarning(string message);
        void WriteError(string message);
    }
}
