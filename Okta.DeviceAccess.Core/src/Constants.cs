/*
 * Shared string constants naming the two named pipes, the log, the service, the management app and
 * the folder, so code that must agree on these names reads them from one place.
 */
namespace Okta.DeviceAccess.Core
{
    public class Constants
    {
        public const string OktaDeviceAccessLogonServiceNamePipe = "OktaDeviceAccessPipe";
        public const string OktaDeviceAccessOfflineFactorManagementNamePipe = "OktaLogonOfflineFactorManagementPipe";
        public const string OktaDeviceAccessLogName = "Okta Device Access";
        public const string OktaDeviceAccessServiceName = "BraviVik";
        public const string OktaDeviceAccessManagementAppName = "Okta Device Access Management";
        public const string OktaDeviceAccessFolderName = "Okta Device Access";
    }
}
