using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    /// Key protection level required for the authenticator.
    /// </summary>
    [DataContract]
    public enum AuthenticatorKeyProtectionLevel
    {
        /// <summary>
        /// Initial value
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Hardware protected keys only
        /// </summary>
        [EnumMember(Value = "HARDWARE")]
        Hardware,

        /// <summary>
        /// Any key protection
        /// </summary>
        [EnumMember(Value = "ANY")]
        Any
    }
}
