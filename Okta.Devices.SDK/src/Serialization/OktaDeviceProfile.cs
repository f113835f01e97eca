/*
 * Holds the device profile exchanged with the service as a data contract. Platform is typed in
 * code but travels as the string member "platform": the internal PlatformString converts it on
 * each write and each read. The serializer reaches PlatformString despite its internal access
 * because it is marked DataMember. A copy constructor clones a profile member by member.
 */
using System.Runtime.Serialization;
using Okta.Devices.SDK.Authenticator.Entities;
using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    /// The device's profile as sent to and returned by the service.
    /// </summary>
    [DataContract]
    public class OktaDeviceProfile : OktaJsonObject
    {
        /// <summary>
        /// Declared because adding the copy constructor removes the implicit parameterless
        /// constructor, which callers of new OktaDeviceProfile() need.
        /// </summary>
        public OktaDeviceProfile()
        {
        }

        /// <summary>
        /// Copies every member of the given profile; a null profile throws.
        /// </summary>
        public OktaDeviceProfile(OktaDeviceProfile profile)
        {
            // This is a shallow copy: Links is the same dictionary object as the source's, so a
            // change to its entries shows in both profiles. A member added to this class must also
            // be copied here, or copies will drop it.
            this.Platform = profile.Platform;
            this.DisplayName = profile.DisplayName;
            this.Manufacturer = profile.Manufacturer;
            this.Model = profile.Model;
            this.OsVersion = profile.OsVersion;
            this.SerialNumber = profile.SerialNumber;
            this.Sid = profile.Sid;
            this.Udid = profile.Udid;
            this.Meid = profile.Meid;
            this.Imei = profile.Imei;
            this.TpmPublicKeyHash = profile.TpmPublicKeyHash;
            this.Links = profile.Links;
        }

        /// <summary>
        /// Not serialized directly; PlatformString carries it as "platform".
        /// </summary>
        public OktaDevicePlatform Platform { get; set; }

        [DataMember(Name = "platform", EmitDefaultValue = false)]
        internal string PlatformString
        {
            get => Platform.JsonSerialize();
            // Runs only when the JSON has a "platform" member; otherwise Platform stays at its
            // type's default.
            set => Platform = value.JsonDeserialize<OktaDevicePlatform>();
        }

        [DataMember(Name = "displayName", EmitDefaultValue = false)]
        public string DisplayName { get; set; }

        [DataMember(Name = "manufacturer", EmitDefaultValue = false)]
        public string Manufacturer { get; set; }

        [DataMember(Name = "model", EmitDefaultValue = false)]
        public string Model { get; set; }

        [DataMember(Name = "osVersion", EmitDefaultValue = false)]
        public string OsVersion { get; set; }

        [DataMember(Name = "serialNumber", EmitDefaultValue = false)]
        public string SerialNumber { get; set; }

        [DataMember(Name = "sid", EmitDefaultValue = false)]
        public string Sid { get; set; }

        [DataMember(Name = "udid", EmitDefaultValue = false)]
        public string Udid { get; set; }

        [DataMember(Name = "meid", EmitDefaultValue = false)]
        public string Meid { get; set; }

        [DataMember(Name = "imei", EmitDefaultValue = false)]
        public string Imei { get; set; }

        [DataMember(Name = "tpmPublicKeyHash", EmitDefaultValue = false)]
        public string TpmPublicKeyHash { get; set; }

        [DataMember(Name = "_links", EmitDefaultValue = false)]
        public OktaObjectLinks Links { get; set; }
    }
}
