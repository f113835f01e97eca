using System.Runtime.Serialization;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Numeric values 1 to 5 follow the order of the type constants; Unknown, which is 0, has no
    /// serialized name.
    /// </summary>
    [DataContract]
    public enum PluginIntegrationType
    {
        Unknown = 0,

        [EnumMember(Value = "DEFAULT")]
        Default = 1,

        [EnumMember(Value = "FILE")]
        File = 2,

        [EnumMember(Value = "BINARY")]
        Binary = 3,

        [EnumMember(Value = "LOOPBACKAPI")]
        LoopbackApi = 4,

        [EnumMember(Value = "NATIVE")]
        Native = 5,
    }
}
