namespace Okta.Devices.SDK.Signals
{
    /// <summary>
    /// Device signal names
    /// </summary>
    public static class DeviceSignalNames
    {
        #region Device Metadata
        /// <summary>
        /// Device Id name
        /// </summary>
        public const string UdDeviceId = "id";

        /// <summary>
        /// Device platform name
        /// </summary>
        public const string DevicePlatform = "platform";

        /// <summary>
        /// Device OS name
        /// </summary>
        public const string DeviceOsVersion = "osVersion";

        /// <summary>
        /// Device manufacturer signal name
        /// </summary>
        public const string DeviceManufacturer = "manufacturer";

        /// <summary>
        /// Device model signal name
        /// </summary>
        public const string DeviceModel = "model";

        /// <summary>
        /// Device name
        /// </summary>
        /// <remarks>
        /// Use a metric like MacBook123 - Avoid Surface, Mac for uniqueness during dashboard reporting.
        /// </remarks>
        public const string DeviceName = "displayName";

        /// <summary>
        /// Device serial number signal name
        /// </summary>
        public const string DeviceSerialNumber = "serialNumber";

        /// <summary>
        /// Device serial security identifier
        /// </summary>
        public const string DeviceSid = "sid";

        /// <summary>
        /// Device udid signal name
        /// </summary>
        public const string DeviceUdid = "udid";

        /// <summary>
        /// Device meid number signal name
        /// </summary>
        public const string DeviceMeid = "meid";

        /// <summary>
        /// Device imei signal name
        /// </summary>
        public const string DeviceImei = "imei";

        /// <summary>
        /// Device integrity signal name
        /// </summary>
        public const string DeviceIntegrity = "deviceIntegrity";
        #endregion

        #region Shared Metadata
        /// <summary>
        /// Full Disk Encryption
        /// </summary>
        public const string FullDiskEncryption = "fullDiskEncryption";

        /// <summary>
        /// Secure hardware present.
        /// </summary>
        public const string SecureHardwarePresent = "secureHardwarePresent";

        /// <summary>
        /// Secure Hardware public key hash.
        /// </summary>
        public const string TpmPublicKeyHash = "tpmPublicKeyHash";

        /// <summary>
        /// Root privileges signal name
        /// </summary>
        public const string RootPrivileges = "rootPrivileges";

        /// <summary>
        /// Screen lock type
        /// </summary>
        public const string ScreenLockType = "screenLockType";

        /// <summary>
        /// Disk encryption type
        /// </summary>
        public const string DiskEncryptionType = "diskEncryptionType";

        /// <summary>
        /// Client instance Id
        /// </summary>
        public const string ClientInstanceId = "clientInstanceId";

        /// <summary>
        /// Client instance version name
        /// </summary>
        public const string ClientInstanceVersion = "clientInstanceVersion";

        /// <summary>
        /// Client instance bundle id signal name
        /// </summary>
        public const string ClientInstanceBundleId = "clientInstanceBundleId";

        /// <summary>
        /// Device sdk version signal name
        /// </summary>
        public const string ClientInstanceDeviceSdkVersion = "clientInstanceDeviceSdkVersion";

        /// <summary>
        /// Management hint
        /// </summary>
        public const string ManagementHint = "managementHint";

        /// <summary>
        /// Device key attestation
        /// </summary>
        public const string DeviceKeyAttestation = "clientInstanceKeyAttestation";

        /// <summary>
        /// Device attestation
        /// </summary>
        public const string DeviceAttestation = "deviceAttestation";

        /// <summary>
        /// Nounce for device attestation payoad
        /// </summary>
        public const string Nonce = "nonce";
        #endregion

        /// <summary>
        /// Device domain name signal.
        /// </summary>
        public const string DeviceDomain = "domain";
    }
}
