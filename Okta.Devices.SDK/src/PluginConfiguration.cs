using System.Runtime.Serialization;
using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// An integration's manifest, as read from a plugin configuration file.
    /// </summary>
    [DataContract]
    public class PluginConfiguration : PluginConfigurationBase
    {
        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Name = "availabilityChecks", EmitDefaultValue = false)]
        public PluginConfigurationAvailabilityCheck[] AvailabilityChecks { get; set; }

        /// <summary>
        /// Not serialized directly; AuthenticationTypeString carries it as "authenticationType".
        /// </summary>
        public PluginAuthenticationType AuthenticationType { get; set; }

        [DataMember(Name = "authenticationType", EmitDefaultValue = false)]
        internal string AuthenticationTypeString
        {
            get => AuthenticationType.JsonSerialize();
            set => AuthenticationType = value.JsonDeserialize<PluginAuthenticationType>();
        }
    }
}
