using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    /// Proof that an already registered device sends the payload: a token signed by its device key.
    /// </summary>
    [DataContract]
    public class OktaAuthenticatorDeviceAttestation
    {
        [DataMember(Name = "deviceKeyAttestation", EmitDefaultValue = false)]
        public string DeviceKeyAttestation { get; set; }
    }
}
