/*
 * Data contract for the JSON body that posts a challenge request string together with a login
 * hint.
 */
using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    [DataContract]
    public class DeviceChallengePostBody : OktaJsonObject
    {
        [DataMember(Name = "challengeRequest")]
        public string ChallengeRequest { get; set; }

        [DataMember(Name = "loginHint")]
        public string LoginHint { get; set; }

        public DeviceChallengePostBody()
        {
        }
    }
}
