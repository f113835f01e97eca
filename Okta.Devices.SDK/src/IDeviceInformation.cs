using Okta.Devices.SDK.Authenticator.Entities;
using Okta.Devices.SDK.Signals;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Device information interface that encompasses sets of signals related to first party signal auth.
    /// </summary>
    public interface IDeviceInformation
    {
        /// <summary>
        /// Gets a human readable name of this device.
        /// </summary>
        string DeviceName { get; }

        /// <summary>
        /// Gets the platform of this device.
        /// </summary>
        OktaDevicePlatform Platform { get; }

        /// <summary>
        /// Gets the Operating System version of the device. To get platform kernel version
        /// use <see cref="IOktaOsVersionInfo"/>.
        /// </summary>
        string OsVersion { get; }

        /// <summary>
        /// Gets the Device manufacturer name.
        /// </summary>
        string Manufacturer { get; }

        /// <summary>
        /// Gets the Device Model name.
        /// </summary>
        string Model { get; }

        /// <summary>
        /// Gets the Device Serial Number.
        /// </summary>
        string SerialNumber { get; }

        /// <summary>
        /// Gets the device UDID (Apple device specific).
        /// </summary>
        string Udid { get; }

        /// <summary>
        /// Gets the device IMEI, if applicable.
        /// </summary>
        string Imei { get; }

        /// <summary>
        /// Gets the device MEID, if applicable.
        /// </summary>
        string Meid { get; }

        /// <summary>
        /// Gets the domain SID of the windows account that is running the application.
        /// </summary>
        string Sid { get; }

        /// <summary>
        /// Gets the hardware signature of the device.
        /// </summary>
        string HardwareKeyHash { get; }

        /// <summary>
        /// Gets the Domain identifier of the machine, if applicable.
        /// </summary>
        string Domain { get; }

        /// <summary>
        /// Does it have root privileges. Also known as Jail Break (iOS) or Root access under Android.
        /// </summary>
        bool RootPrivileges { get; }

        /// <summary>
        /// Gets a value indicating whether full disk encryption is enabled or not.
        /// </summary>
        bool FullDiskEncryption { get; }

        /// <summary>
        /// Gets a value indicating whether the secure hardware (TPM, etc...) is present and active.
        /// </summary>
        bool SecureHardwarePresent { get; }

        /// <summary>
        /// Gets the type of disk encryption in use. Such as FileVault, BitLocker, etc...
        /// </summary>
        DiskEncryptionType DiskEncryptionType { get; }

        /// <summary>
        /// Gets the type of screen lock in use. Such as Windows Hello, Touch Id, Trust Agent, etc...
        /// </summary>
        ScreenLockType ScreenLockType { get; }
    }
}
