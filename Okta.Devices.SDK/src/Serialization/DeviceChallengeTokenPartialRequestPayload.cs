using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    ///     Represents the Json object for the Json Web Token payload sent by Okta service as partial challenge request 
    ///     to invoke Device Bound Authentication on Okta Verify's embedded browser when primary loopback url is unreachable.
    /// </summary>
    [DataContract]
    internal class DeviceChallengeTokenPartialRequestPayload : DeviceChallengeTokenBaseRequestPayload
    {
        /// <summary>
        ///     Gets or sets the encrypted URI received in the token when the primary loopback url is unreachable.
        /// </summary>
        [DataMember(Name = "deviceChallengeUri", EmitDefaultValue = false)]
        public string DeviceChallengeUri { get; set; }
    }
}
