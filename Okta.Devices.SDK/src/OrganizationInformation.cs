/*
 * Holds an organization's details and keys. It is written through a DataContract serializer under
 * short names and stored as a SQLite row keyed by Id. The key list and the device key are kept as
 * text in their Serialized* columns through SQLiteNetExtensions.
 */
using Okta.Devices.SDK.Credentials;
using Okta.Devices.SDK.Serialization;
using SQLite;
using SQLiteNetExtensions.Attributes;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Okta.Devices.SDK
{
    [DataContract]
    public class OrganizationInformation : IOrganizationInformation
    {
        public OrganizationInformation()
        {
            this.OrgKeys = new List<RsaKey>();
        }

        /// <summary>
        /// Copies each member from another instance by reference, so OrgKeys, DeviceKey and Logo
        /// end up as the same objects in both. Changing the key list through one instance therefore
        /// changes it for the other. A null clone throws.
        /// </summary>
        public OrganizationInformation(IOrganizationInformation clone)
        {
            this.Id = clone.Id;
            this.Name = clone.Name;
            this.InternalUrl = clone.InternalUrl;
            this.Logo = clone.Logo;
            this.ClientInstanceId = clone.ClientInstanceId;
            this.OrgKeys = clone.OrgKeys;
            this.DeviceKey = clone.DeviceKey;
            this.DeviceId = clone.DeviceId;
        }

        [PrimaryKey]
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Named "domain" in both the data contract and the SQLite column.
        /// </summary>
        [DataMember(Name = "domain")]
        [Column("Domain")]
        public string InternalUrl { get; set; }

        [DataMember(Name = "img")]
        public byte[] Logo { get; set; }

        [DataMember(Name = "ciId")]
        public string ClientInstanceId { get; set; }

        [DataMember(Name = "keys")]
        [TextBlob(nameof(SerializedOrgKeys))]
        public IList<RsaKey> OrgKeys { get; set; }

        public string SerializedOrgKeys { get; set; }

        [DataMember(Name = "dvKey")]
        [TextBlob(nameof(SerializedDeviceKey))]
        public IDeviceCredentialIdentifier DeviceKey { get; set; }

        public string SerializedDeviceKey { get; set; }

        [DataMember(Name = "deviceId")]
        public string DeviceId { get; set; }
    }
}
