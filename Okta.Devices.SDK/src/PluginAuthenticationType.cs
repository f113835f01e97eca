/*
 * Where a plugin takes the device challenge; the wire names match
 * PluginIntegrationConstants.HeaderAuthenticationType and BodyAuthenticationType.
 */
using System.Runtime.Serialization;

namespace Okta.Devices.SDK
{
    [DataContract]
    public enum PluginAuthenticationType
    {
        [EnumMember(Value = "None")]
        None = 0,

        [EnumMember(Value = "DeviceChallengeAuthorizationHeader")]
        Header = 1,

        [EnumMember(Value = "DeviceChallengeBody")]
        Body = 2,
    }
}
