using Okta.Devices.SDK.Credentials;
using Okta.Devices.SDK.Serialization;
using System.Collections.Generic;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Org data recorded at enrollment, including the org signing keys and the server-assigned
    /// device key and id.
    /// </summary>
    public interface IOrganizationInformation
    {
        /// <summary>
        /// Gets the unique organization identifier.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Gets the organization name.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the organization url.
        /// </summary>
        string InternalUrl { get; }

        /// <summary>
        /// Gets the organization logo in bytes.
        /// </summary>
        byte[] Logo { get; }

        /// <summary>
        /// Gets a list of org keys.
        /// </summary>
        IList<RsaKey> OrgKeys { get; }

        /// <summary>
        /// Gets the id assigned to the clientInstance object of the backing org.
        /// </summary>
        string ClientInstanceId { get; }

        /// <summary>
        /// Gets the device key credential identifier.
        /// </summary>
        IDeviceCredentialIdentifier DeviceKey { get; }

        /// <summary>
        /// Gets the device id assigned by the server.
        /// </summary>
        string DeviceId { get; }
    }
}
