using System.Runtime.Serialization;
using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Where and in what form an integration's signal is found.
    /// </summary>
    [DataContract]
    public class PluginConfigurationBase
    {
        public PluginConfigurationBase()
        {
        }

        public PluginConfigurationBase(PluginIntegrationType type, PluginIntegrationFormat format, string location)
        {
            this.Type = type;
            this.Format = format;
            this.Location = location;
        }

        /// <summary>
        /// Not serialized directly; TypeString carries it as "type".
        /// </summary>
        public PluginIntegrationType Type { get; set; }

        [DataMember(Name = "type", EmitDefaultValue = false)]
        internal string TypeString
        {
            get => Type.JsonSerialize();
            set => Type = value.JsonDeserialize<PluginIntegrationType>();
        }

        /// <summary>
        /// Not serialized directly; FormatString carries it as "format".
        /// </summary>
        public PluginIntegrationFormat Format { get; set; }

        [DataMember(Name = "format", EmitDefaultValue = false)]
        internal string FormatString
        {
            get => Format.JsonSerialize();
            set => Format = value.JsonDeserialize<PluginIntegrationFormat>();
        }

        [DataMember(Name = "location", EmitDefaultValue = false)]
        public string Location { get; set; }
    }
}
