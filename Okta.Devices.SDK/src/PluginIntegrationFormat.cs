/*
 * Signal formats whose wire names match the format constants; Unknown is 0 and has no name.
 */
using System.Runtime.Serialization;

namespace Okta.Devices.SDK
{
    [DataContract]
    public enum PluginIntegrationFormat
    {
        Unknown = 0,

        [EnumMember(Value = "JSON")]
        Json = 1,

        [EnumMember(Value = "JWT")]
        Jwt = 2,

        [EnumMember(Value = "JWT_WITH_JWE_CLAIM")]
        JwtWithJweClaimFormat = 3,
    }
}
