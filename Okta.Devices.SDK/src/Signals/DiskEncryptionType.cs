using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Signals
{
    /// <summary>
    /// Disk encryption types
    /// </summary>
    [DataContract]
    public enum DiskEncryptionType
    {
        /// <summary>
        /// Unknown encryption mechanism
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// No disk encryption.
        /// </summary>
        [EnumMember(Value = "NONE")]
        None,

        /// <summary>
        /// All internal volumes
        /// </summary>
        [EnumMember(Value = "ALL_INTERNAL_VOLUMES")]
        AllInternalVolumes,

        /// <summary>
        /// System volume encryption
        /// </summary>
        [EnumMember(Value = "SYSTEM_VOLUME")]
        SystemVolume
    }
}
