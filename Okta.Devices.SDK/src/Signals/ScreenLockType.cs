using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Signals
{
    /// <summary>
    /// Screen lock types.
    /// </summary>
    [DataContract]
    public enum ScreenLockType
    {
        /// <summary>
        /// Unknown lock type
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Device has no screen lock
        /// </summary>
        [EnumMember(Value = "NONE")]
        None,

        /// <summary>
        /// Signifies a PIN or a password
        /// </summary>
        [EnumMember(Value = "PASSCODE")]
        Passcode,

        /// <summary>
        /// Biometric screen lock.
        /// </summary>
        [EnumMember(Value = "BIOMETRIC")]
        Biometric
    }
}
