using System.Runtime.Serialization;
using Okta.Devices.SDK.Serialization;

namespace Okta.Devices.SDK.Credentials
{
    /// <summary>
    /// Key protection types on the device that is sent back to okta.
    /// So the values are, hardware protected, software and unknown.
    /// </summary>
    [DataContract(Name= "userConsent")]
    public enum OktaKeyProtectionType
    {
        /// <summary>
        /// Unknown key protection level.
        /// </summary>
        Unknown = 0,
        
        /// <summary>
        /// Software protected key.
        /// </summary>
        [EnumMember(Value = JsonPropertyNames.JsonWebKeyProtectionSoftware)]
        Software,

        /// <summary>
        /// Hardware protected key.
        /// </summary>
        [EnumMember(Value = JsonPropertyNames.JsonWebKeyProtectionHardware)]
        Hardware
    }
}
