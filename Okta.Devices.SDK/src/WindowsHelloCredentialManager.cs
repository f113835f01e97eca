using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Windows.Native;
using Okta.Devices.SDK.Windows.Native.Interop;

using static Okta.Devices.SDK.Windows.Native.Interop.BiometricsLibrary;
using static Okta.Devices.SDK.Windows.Native.Interop.WtsSessionLibrary;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Windows Hello Credential Manager helper.
    /// Determine if Windows Hello is configured and ready to use.
    /// </summary>
    public class WindowsHelloCredentialManager
    {
        /// <summary>
        /// Whether windows hello is supported by the device.
        /// </summary>
        public enum WindowsHelloSupportStatus
        {
            /// <summary>
            /// Unknown status.
            /// </summary>
            Unknown = 0,

            /// <summary>
            /// Windows Hello is supported.
            /// </summary>
            Supported = 1,

            /// <summary>
            /// Windows Hello is not supported over remote session.
            /// </summary>
            NotSupportRemoteSession = 2,

            /// <summary>
            /// Windows Hello biometrics is disallowed by device.
            /// </summary>
            NotSupportDefaultPolicy = 3,

            /// <summary>
            /// Windows Hello biometrics is disallowed by group policy.
            /// </summary>
            NotSupportGroupPolicy = 4,

            /// <summary>
            /// Windows Hello biometrics is disallowed by local registry.
            /// </summary>
            NotSupportLocalRegistry = 5,
        }

        /// <summary>
        /// Check if Windows Hello is supported to be set up.
        /// </summary>
        /// <returns>Result status.</returns>
        public static WindowsHelloSupportStatus CheckIsWindowsHelloSupported()
        {
            // Remote sessions are rejected before any policy query, so a remote user gets
            // NotSupportRemoteSession even where biometrics would be enabled. Blocking on Result
            // makes this call synchronous.
            if (IsRemoteSession().Result)
            {
                OktaAuthenticator.Logger.WriteInfoEx("Windows Hello is not supported over remote session.");
                return WindowsHelloSupportStatus.NotSupportRemoteSession;
            }

            // Unknown remains only when the biometrics query fails, since a successful query
            // always assigns a status below.
            var status = WindowsHelloSupportStatus.Unknown;
            var result = CheckAreBiometricsEnabled();
            if (result.IsSuccess)
            {
                OktaAuthenticator.Logger.WriteInfoEx($"Windows Hello is {(result.Result.Enabled ? string.Empty : "not ")}allowed to be set up for the user.");
                if (result.Result.Enabled)
                {
                    status = WindowsHelloSupportStatus.Supported;
                }
                else
                {
                    // The setting source is offset by 2 so that it lands on the policy members of
                    // the enum: 1 gives NotSupportDefaultPolicy (3), 2 gives NotSupportGroupPolicy
                    // (4), 3 gives NotSupportLocalRegistry (5). Reordering those members breaks
                    // this mapping.
                    status = (WindowsHelloSupportStatus)(result.Result.WindowsBiometricSettingSource + 2);
                }
            }

            // This check also catches a cast that yields 0, which happens when the setting source
            // is -2.
            if (status == WindowsHelloSupportStatus.Unknown)
            {
                OktaAuthenticator.Logger.WriteErrorEx($"Failed to check if Windows Hello is supported, unexpected error code 0x{result:X8} when checking");
            }

            return status;
        }

        /// <summary>
        /// Check if Windows Hello is configured.
        /// </summary>
        /// <returns>Whether windows hello is configured.</returns>
        public static bool? CheckIsWindowsHelloConfigured()
        {
            // Null means the state could not be determined, which is either unsupported or a
            // failed query. It is kept distinct from false, meaning supported but not configured.
            bool? isConfigured = null;

            // Configuration is queried only when setup is supported, so every support failure,
            // remote session included, returns null.
            if (CheckIsWindowsHelloSupported() == WindowsHelloSupportStatus.Supported)
            {
                var result = CheckAreBiometricsConfigured();
                if (result.IsSuccess)
                {
                    OktaAuthenticator.Logger.WriteInfoEx($"Windows Hello is {(result.Result ? string.Empty : "not ")}configured for the user.");

                    isConfigured = result.Result;
                }
                else
                {
                    OktaAuthenticator.Logger.WriteErrorEx($"Failed to check if Windows Hello is configured, unexpected error code 0x{result:X8} when checking");
                }
            }

            return isConfigured;
        }

        /// <summary>
        /// Check what sensor types are supported for current Windows device.
        /// </summary>
        /// <returns>Sensor types supported by Windows Hello.</returns>
        public static WindowsBiometricTypes CheckSupportedSensors()
        {
            // Unchecked does not throw on a failed native call, so the value returned then depends
            // on that extension.
            return GetSupportedSensorTypes().Unchecked();
        }
    }
}
