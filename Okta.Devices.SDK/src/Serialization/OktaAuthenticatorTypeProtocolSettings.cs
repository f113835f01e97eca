using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    /// Settings of an authenticator method, such as the key algorithms it accepts.
    /// </summary>
    [DataContract]
    public class OktaAuthenticatorTypeProtocolSettings
    {
        [DataMember(Name = "algorithms", EmitDefaultValue = false)]
        public string[] Algorithms { get; set; }
    }
}
