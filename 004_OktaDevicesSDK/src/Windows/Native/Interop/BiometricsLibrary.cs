namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// This class encapsulates publicly accessible methods for biometrics operations with the WinBio.dll.
    /// </summary>
    /// <remarks>
    /// Windows Biometric Framework Reference:
    /// https://docs.microsoft.com/en-us/windows/win32/api/_biometrics/
    /// </remarks>
    internal class BiometricsLibrary
    {
        /// <summary>
        /// Pairs whether biometrics are enabled with the source of that setting.
        /// </summary>
        public struct CheckBiometricsEnabledContext
        {
            public CheckBiometricsEnabledContext(bool enabled, WindowsBiometricSettingSource windowsBiometricSettingSource)
            {
                this.Enabled = enabled;
                this.WindowsBiometricSettingSource = windowsBiometricSettingSource;
            }

            public bool Enabled { get; }

            public WindowsBiometricSettingSource WindowsBiometricSettingSource { get; }
        }
    }
}
