using Okta.Devices.SDK.Serialization;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Org metadata. Alternate and Alternates hold other URLs under which the same org may be
    /// reached.
    /// </summary>
    public interface IOktaOrganization
    {
        /// <summary>
        /// Gets the organization identifier.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Gets the organization domain.
        /// </summary>
        string Domain { get; }

        /// <summary>
        /// Gets the organization domain alternate, which is a place holder for url given at the time of OIDC setup.
        /// </summary>
        string Alternate { get; }

        /// <summary>
        /// Gets a value indicating whether this org is an okta identity engine org or OIE.
        /// </summary>
        bool IsOnIdx { get; }

        /// <summary>
        /// Gets a value indicating whether this org has bug reporting feature enabled.
        /// </summary>
        bool BugReportingEnabled { get; }

        /// <summary>
        /// Gets a value indicating whether this org has analytics feature enabled.
        /// </summary>
        bool AnalyticsEnabled { get; }

        /// <summary>
        /// Gets a list of alternate urls for this org.
        /// </summary>
        OktaObjectLinkContent[] Alternates { get; }
    }
}
