using System.Runtime.Serialization;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Serialization;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// One condition an integration needs before it is used, such as a running service or process.
    /// </summary>
    [DataContract]
    public class PluginConfigurationAvailabilityCheck
    {
        /// <summary>
        /// Not serialized directly; TypeString carries it as "type".
        /// </summary>
        public PluginAvailabilityCheckType Type { get; set; }

        [DataMember(Name = "type", EmitDefaultValue = false)]
        internal string TypeString
        {
            get => Type.JsonSerialize();
            set => Type = value.JsonDeserialize<PluginAvailabilityCheckType>();
        }

        /// <summary>
        /// Gets or sets the name of the service or process to look for.
        /// </summary>
        [DataMember(Name = "value", EmitDefaultValue = false)]
        public string Value { get; set; }
    }
}
