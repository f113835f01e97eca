using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    ///     Represents Json object for the challenge response.
    /// </summary>
    [DataContract]
    internal class DeviceChallengeResponse : OktaJsonObject
    {
        /// <summary>
        ///     Instantiates a new object of the <see cref="DeviceChallengeResponse"/> class.
        /// </summary>
        /// <param name="challengeResponse">
        ///     A device challenge signed by registered JWK in current enrollment of the Authenticator.
        /// </param>
        /// <param name="methodType">
        ///     Method type to convey authenticator method (ex. "signed_nonce").
        /// </param>
        public DeviceChallengeResponse(string challengeResponse, string methodType = "signed_nonce")
        {
            // The signed challenge token is carried as an opaque string.
            ChallengeResponse = challengeResponse;
            // Method defaults to "signed_nonce"; it is always written, even when null.
            Method = methodType;
        }

        /// <summary>
        ///     Gets the method type for the challenge response.
        /// </summary>
        [DataMember(Name = "method")]
        public string Method { get; private set; }

        /// <summary>
        ///     Gets the challenge response.
        /// </summary>
        [DataMember(Name = "challengeResponse")]
        public string ChallengeResponse { get; private set; }
    }
}
