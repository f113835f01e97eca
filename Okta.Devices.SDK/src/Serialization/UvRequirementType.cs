using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    /// Enum representing requirement for user verification
    /// none,  required or preffered
    /// </summary>
    [DataContract(Name= "userVerification")]
    public enum UvRequirementType
    {
        /// <summary>
        /// None
        /// </summary>
        [EnumMember(Value = JsonPropertyNames.EnumValueNone)]
        None = 0,

        /// <summary>
        /// Required
        /// </summary>
        [EnumMember(Value = JsonPropertyNames.EnumValueRequired)]
        UvRequired,

        /// <summary>
        /// Preferred
        /// </summary>
        [EnumMember(Value = JsonPropertyNames.EnumValuePreferred)]
        UvPreferred
    }
}
