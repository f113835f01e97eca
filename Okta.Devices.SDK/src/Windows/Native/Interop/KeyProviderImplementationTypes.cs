using System;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// The NCRYPT_IMPL_TYPE_PROPERTY flags of a key storage provider.
    /// </summary>
    [Flags]
    internal enum KeyProviderImplementationTypes : uint
    {
        /// <summary>
        /// NCRYPT_IMPL_HARDWARE_FLAG: the provider keeps its keys in hardware.
        /// </summary>
        KeyProviderTypeHardware = 0x00000001,
    }
}
