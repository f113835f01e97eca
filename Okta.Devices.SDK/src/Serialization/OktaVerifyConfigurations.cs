using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    /// The client configurations the org publishes: the OS versions it knows, by platform.
    /// </summary>
    [DataContract]
    public class OktaVerifyConfigurations : OktaJsonObject, IOktaVerifyConfigurations
    {
        [DataMember(Name = "platformVersionsInfo", EmitDefaultValue = false)]
        public Dictionary<string, OktaOsVersionInfo[]> PlatformVersionsInfo { get; set; }

        /// <summary>
        /// Gets the versions listed under "WINDOWS", or null when there are none.
        /// </summary>
        public IOktaOsVersionInfo[] WindowsVersions =>
            this.PlatformVersionsInfo != null && this.PlatformVersionsInfo.TryGetValue(JsonPropertyNames.OktaVerifyConfigWindowsPlatform, out var versions) ? versions : null;
    }

    /// <summary>
    /// One OS release listed in <see cref="OktaVerifyConfigurations"/>.
    /// </summary>
    [DataContract]
    public class OktaOsVersionInfo : IOktaOsVersionInfo
    {
        [DataMember(Name = "osVersion", EmitDefaultValue = false)]
        public string OsVersion { get; set; }

        [DataMember(Name = "displayName", EmitDefaultValue = false)]
        public string OsDisplayName { get; set; }

        [DataMember(Name = "isLatest")]
        public bool IsLatest { get; set; }

        [DataMember(Name = "isPreset")]
        public bool IsPreset { get; set; }
    }
}
