/*
 * Deserializes a device challenge token and picks the payload class from the token type, either a
 * full request payload or a partial one. HasFullPayload records whether the full request payload
 * is in hand. It is set by the constructor from the given payload's runtime type, or during
 * deserialization when the full token type is read.
 */
using Okta.Devices.SDK.Exceptions;
using Okta.Devices.SDK.Identity;


namespace Okta.Devices.SDK.Serialization
{
    internal class DeviceChallengeJSonWebToken : JsonWebToken<DeviceChallengeTokenBaseRequestPayload>
    {
        public DeviceChallengeJSonWebToken()
        {
        }

        public DeviceChallengeJSonWebToken(JsonWebTokenHeader header, DeviceChallengeTokenBaseRequestPayload payload)
            : base(header, payload)
        {
            // True only when the given payload is the full request subtype; a partial or plain
            // base payload leaves it false.
            HasFullPayload = payload is DeviceChallengeTokenRequestPayload;
        }

        public bool HasFullPayload { get; private set; }

        protected override DeviceChallengeTokenBaseRequestPayload DeserializePayload(byte[] payload, string tokenType)
        {
            // The token type string picks the payload class; for example
            // "okta-devicebind+partialjwt" yields the partial payload and leaves HasFullPayload
            // unchanged.
            switch (tokenType)
            {
                case "okta-devicebind+jwt":
                    HasFullPayload = true;
                    return OktaJsonObject.Deserialize(payload, typeof(DeviceChallengeTokenRequestPayload)) as DeviceChallengeTokenRequestPayload;

                case "okta-devicebind+partialjwt":
                    return OktaJsonObject.Deserialize(payload, typeof(DeviceChallengeTokenPartialRequestPayload)) as DeviceChallengeTokenPartialRequestPayload;

                // Any other value, including null, fails with a binding exception marked as an
                // unexpected challenge request format.
                default:
                    throw new OktaBindingException($"Unexpected token type {tokenType} when deserializing payload.", OktaBindingFailureReason.ChallengeRequestUnexpectedFormat);
            }
        }
    }
}
