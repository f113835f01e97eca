using System;
using System.Runtime.InteropServices;
using Okta.Devices.SDK.Signals.Integrations;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// This class encapsulates the Windows Security Center queries of wscapi.dll.
    /// </summary>
    /// <remarks>
    /// Windows Security Center Reference:
    /// https://learn.microsoft.com/en-us/windows/win32/api/wscapi/
    /// </remarks>
    internal static class SecurityCenterLibrary
    {
        /// <summary>
        /// Gets the aggregate health of the given provider category.
        /// </summary>
        /// <param name="type">The provider category.</param>
        /// <returns>The status of the query and the provider health; Unknown when the query failed.</returns>
        public static NativeOperationResult<SecurityProviderStatus> CheckWindowSecurityCenterStatus(WindowsSecurityCenterProviderType type)
        {
            try
            {
                var status = WscGetSecurityProviderHealth((int)type, out var health);

                // WSC_SECURITY_PROVIDER_HEALTH counts from 0 (good); the managed enum keeps 0 for Unknown.
                return new NativeOperationResult<SecurityProviderStatus>(
                    status,
                    nameof(WscGetSecurityProviderHealth),
                    NativeOperationResult.IsSuccessStatus(status) ? (SecurityProviderStatus)(health + 1) : SecurityProviderStatus.Unknown);
            }
            catch (DllNotFoundException ex)
            {
                return new NativeOperationResult<SecurityProviderStatus>((int)IntegrationErrorCodes.ModuleNotFound, nameof(WscGetSecurityProviderHealth), SecurityProviderStatus.Unknown, ex.Message);
            }
        }

        [DllImport("wscapi.dll")]
        private static extern int WscGetSecurityProviderHealth(int providers, out int health);
    }
}
