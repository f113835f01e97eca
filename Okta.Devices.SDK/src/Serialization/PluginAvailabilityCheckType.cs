using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    /// Determines the verification type the client must perform to validate the plugin is available.
    /// </summary>
    [DataContract(Name= "userConsent")]
    public enum PluginAvailabilityCheckType
    {
        /// <summary>
        /// Unknown validation type. 
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Service with the provided identifier is available and running.
        /// </summary>
        [EnumMember(Value = JsonPropertyNames.PluginAvailabilityEnumService)]
        ServiceRunning,

        /// <summary>
        /// Process with the provided identifier is available and running.
        /// </summary>
        [EnumMember(Value = JsonPropertyNames.PluginAvailabilityEnumProcess)]
        ProcessRunning
    }
}
