using Okta.Devices.SDK.Windows.Native;
using Okta.Devices.SDK.Windows.Native.Interop;

namespace Okta.Devices.SDK.Windows.Signals
{
    /// <summary>
    /// Wrapper for system call SecurityCenter, convert to managed object.
    /// </summary>
    internal class WindowsSecurityCenterManager : IWindowsSecurityCenterManager
    {
        /// <summary>
        /// Retrieves information about the specified security product.
        /// </summary>
        /// <param name="type">The type of Windows Security Center provider</param>
        /// <returns>The result of the native OS call</returns>
        public NativeOperationResult<SecurityProviderStatus> CheckWindowSecurityCenterStatus(WindowsSecurityCenterProviderType type)
        {
            // Passes the native result through unchanged, including failure codes.
            return SecurityCenterLibrary.CheckWindowSecurityCenterStatus(type);
        }
    }
}
