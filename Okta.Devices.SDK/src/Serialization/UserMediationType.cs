using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    /// Type of user mediation requested.
    /// </summary>
    public enum UserMediationType
    {
        /// <summary>
        /// Initial value
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// No user mediation
        /// </summary>
        [EnumMember(Value = JsonPropertyNames.EnumValueNone)]
        None,

        /// <summary>
        /// Optional user mediation
        /// </summary>
        [EnumMember(Value = JsonPropertyNames.EnumValueOptional)]
        Optional,

        /// <summary>
        /// Required user mediation
        /// </summary>
        [EnumMember(Value = JsonPropertyNames.EnumValueRequired)]
        Required
    }
}
