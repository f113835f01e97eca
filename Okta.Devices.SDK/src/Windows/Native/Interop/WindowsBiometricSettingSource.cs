namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// Where a biometric setting comes from (WINBIO_SETTING_SOURCE_TYPE).
    /// </summary>
    public enum WindowsBiometricSettingSource
    {
        Invalid = 0,
        Default = 1,
        Policy = 2,
        Local = 3,
    }
}
