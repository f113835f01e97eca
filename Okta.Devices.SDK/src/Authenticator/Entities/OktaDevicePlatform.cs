/*
 * Device platforms under a data contract whose EnumMember values are uppercase wire names, such as
 * IPadOs as "IPADOS"; Unknown has no EnumMember.
 */
using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Authenticator.Entities
{
    [DataContract]
    public enum OktaDevicePlatform
    {
        Unknown,

        [EnumMember(Value = "WINDOWS")]
        Windows,

        [EnumMember(Value = "MACOS")]
        MacOs,

        [EnumMember(Value = "ANDROID")]
        Android,

        [EnumMember(Value = "IOS")]
        IOs,

        [EnumMember(Value = "IPADOS")]
        IPadOs,

        [EnumMember(Value = "LINUX")]
        Linux,
    }
}
