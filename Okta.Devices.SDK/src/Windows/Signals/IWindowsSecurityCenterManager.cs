using Okta.Devices.SDK.Windows.Native.Interop;

namespace Okta.Devices.SDK.Windows.Signals
{
    /// <summary>
    /// Reads the state of the Windows Security Center providers.
    /// </summary>
    public interface IWindowsSecurityCenterManager
    {
        /// <summary>
        /// Retrieves information about the specified security product.
        /// </summary>
        /// <param name="type">The type of Windows Security Center provider</param>
        /// <returns>The result of the native OS call</returns>
        NativeOperationResult<SecurityProviderStatus> CheckWindowSecurityCenterStatus(WindowsSecurityCenterProviderType type);
    }
}
