using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    /// The "_links" of an API object: each link by its name, for example "self".
    /// </summary>
    public class OktaObjectLinks : Dictionary<string, OktaObjectLinkContent>
    {
    }

    /// <summary>
    /// One link of an API object.
    /// </summary>
    [DataContract]
    public class OktaObjectLinkContent
    {
        [DataMember(Name = "href", EmitDefaultValue = false)]
        public string Link { get; set; }
    }
}
