/*
 * Describes a device running under a roaming virtual desktop profile by reusing the Win32
 * collector with replacement populators. The device name and SID both come from
 * AccountLibrary.GetCurrentUserSidString, while hardware hash, serial number and UDID are null and
 * secure hardware is reported absent.
 */
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Signals;
using Okta.Devices.SDK.Windows.Native.Interop;
using System;

namespace Okta.Devices.SDK.Win32.Implementations
{
    public class RoamingVirtualDesktopProfileDeviceInformation : Win32DeviceInformation
    {
        private const string UnknownDeviceName = "VDI_UNKNOWN";

        private static string sidString;

        public RoamingVirtualDesktopProfileDeviceInformation() 
            : base(
                  deviceNamePopulator: GetVdiDeviceName,
                  sidPopulator: GetSecurityIdentifier,
                  hardwareHashPopulator: GetNullValue,
                  serialNumberPopulator: GetNullValue,
                  udidPopulator: GetNullValue,
                  hardwarePresentCheck: () => false)
        {
        }

        // Always set it to None for RoamingVirtualDesktopProfileDevice
        public override ScreenLockType ScreenLockType => ScreenLockType.None;

        /// <summary>
        /// Builds the name from the SID's last hyphen-separated segment, left-padded with zeros to
        /// ten characters; e.g. S-1-5-21-1-2-3-1001 gives VDI0000001001, and a SID with no hyphen
        /// past index zero gives VDI_UNKNOWN.
        /// </summary>
        private static string GetVdiDeviceName()
        {
            var sid = GetSecurityIdentifier();
            var lastHyphenIndex = sid.LastIndexOf('-');

            if (lastHyphenIndex > 0)
            {
                var lastSegment = sid.Substring(lastHyphenIndex + 1);
                return "VDI" + lastSegment.PadLeft(10, '0');
            }

            return UnknownDeviceName;
        }

        /// <summary>
        /// The static field is shared by every instance; a null result is not cached, so it is
        /// fetched again on the next call.
        /// </summary>
        private static string GetSecurityIdentifier()
        {
            if (sidString == null)
            {
                sidString = AccountLibrary.GetCurrentUserSidString().Checked();
            }

            return sidString;
        }

        private static string GetNullValue()
        {
            return null;
        }
    }
}
