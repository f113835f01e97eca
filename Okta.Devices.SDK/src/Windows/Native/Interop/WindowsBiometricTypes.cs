using System;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// Biometric factors of the sensors Windows Hello can use (WINBIO_BIOMETRIC_TYPE flags).
    /// </summary>
    [Flags]
    public enum WindowsBiometricTypes
    {
        None = 0,
        FacialFeatures = 0x00000002,
        Fingerprint = 0x00000008,
        Iris = 0x00000010,
    }
}
