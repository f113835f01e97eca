using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    /// The org's signing keys, as served by its keys endpoint.
    /// </summary>
    [DataContract]
    public class OrganizationKeys : OktaJsonObject
    {
        [DataMember(Name = "keys", EmitDefaultValue = false)]
        public List<RsaKey> Keys { get; set; }
    }
}
