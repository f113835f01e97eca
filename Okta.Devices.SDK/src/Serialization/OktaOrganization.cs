using System;
using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    /// The org's well-known metadata: its id, pipeline, links and synchronized settings.
    /// </summary>
    [DataContract]
    public class OktaOrganization : OktaJsonObject, IOktaOrganization
    {
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public string Id { get; set; }

        /// <summary>
        /// Gets the org URL from the "organization" link.
        /// </summary>
        public string Domain => this.GetLink(JsonPropertyNames.ApiLinkKeyOrganization);

        /// <summary>
        /// Gets the URL from the "alternate" link.
        /// </summary>
        public string Alternate => this.GetLink(JsonPropertyNames.ApiLinkKeyAlternate);

        /// <summary>
        /// Gets a value indicating whether the org runs on the "idx" pipeline.
        /// </summary>
        public bool IsOnIdx => "idx".Equals(this.Pipeline, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Settings that are missing read as false.
        /// </summary>
        public bool AnalyticsEnabled => this.Settings?.AnalyticsCollectionEnabled ?? false;

        public bool BugReportingEnabled => this.Settings?.BugReportingEnabled ?? false;

        [DataMember(Name = "alternates", EmitDefaultValue = false)]
        public OktaObjectLinkContent[] Alternates { get; set; }

        [DataMember(Name = "pipeline", EmitDefaultValue = false)]
        public string Pipeline { get; set; }

        [DataMember(Name = "_links", EmitDefaultValue = false)]
        public OktaObjectLinks Links { get; set; }

        [DataMember(Name = "settings", EmitDefaultValue = false)]
        internal OktaOrganizationSettings Settings { get; set; }

        private string GetLink(string name)
        {
            return this.Links != null && this.Links.TryGetValue(name, out var link) ? link?.Link : null;
        }

        [DataContract]
        internal class OktaOrganizationSettings
        {
            [DataMember(Name = "analyticsCollectionEnabled")]
            public bool AnalyticsCollectionEnabled { get; set; }

            [DataMember(Name = "bugReportingEnabled")]
            public bool BugReportingEnabled { get; set; }
        }
    }
}
