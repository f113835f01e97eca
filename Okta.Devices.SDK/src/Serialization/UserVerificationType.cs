namespace Okta.Devices.SDK.Serialization
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Type of user verification requested.
    /// </summary>
    public enum UserVerificationType
    {
        /// <summary>
        /// Initial value
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// None
        /// </summary>
        [EnumMember(Value = JsonPropertyNames.EnumValueNone)]
        None,

        /// <summary>
        /// Discouraged
        /// </summary>
        [EnumMember(Value = JsonPropertyNames.EnumValueDiscouraged)]
        Discouraged,

        /// <summary>
        /// Preferred
        /// </summary>
        [EnumMember(Value = JsonPropertyNames.EnumValuePreferred)]
        Preferred,

        /// <summary>
        /// Required
        /// </summary>
        [EnumMember(Value = JsonPropertyNames.EnumValueRequired)]
        Required
    }
}
