// Stands in for the native parts of the SDK's Win32DeviceInformation, which are Windows-only (ntdll's
// RtlGetVersion, the TPM, Windows Hello, the Windows account and BitLocker): the WMI-backed facts
// come from Win32DeviceInformation itself (through the WMI stand-in), the rest from this machine as
// .NET sees it, or none where this machine has no such thing.
using System;
using Okta.Devices.SDK;
using Okta.Devices.SDK.Authenticator.Entities;
using Okta.Devices.SDK.Signals;
using Okta.Devices.SDK.Win32;

namespace DevicePlatform
{
    /// <summary>
    /// This machine's device information, for a desktop whose native Windows calls are absent.
    /// </summary>
    public class MachineDeviceInformation : IDeviceInformation
    {
        private readonly Win32DeviceInformation wmi = new Win32DeviceInformation();

        /// <inheritdoc />
        public string DeviceName => this.wmi.DeviceName;

        /// <inheritdoc />
        public OktaDevicePlatform Platform => this.wmi.Platform;

        /// <inheritdoc />
        public string OsVersion => Environment.OSVersion.Version.ToString();

        /// <inheritdoc />
        public string Manufacturer => this.wmi.Manufacturer;

        /// <inheritdoc />
        public string Model => this.wmi.Model;

        /// <inheritdoc />
        public string SerialNumber => this.wmi.SerialNumber;

        /// <inheritdoc />
        public string Udid => this.wmi.Udid;

        /// <inheritdoc />
        public string Imei => null;

        /// <inheritdoc />
        public string Meid => null;

        /// <inheritdoc />
        public string Sid => null;

        /// <inheritdoc />
        public string HardwareKeyHash => null;

        /// <inheritdoc />
        public string Domain => this.wmi.Domain;

        /// <inheritdoc />
        public bool RootPrivileges => Environment.UserName == "root";

        /// <inheritdoc />
        public bool FullDiskEncryption => false;

        /// <inheritdoc />
        public bool SecureHardwarePresent => false;

        /// <inheritdoc />
        public DiskEncryptionType DiskEncryptionType => DiskEncryptionType.Unknown;

        /// <inheritdoc />
        public ScreenLockType ScreenLockType => ScreenLockType.Unknown;
    }
}
