/*
 * Describes an authenticator device as a data contract, adding device, key and client-instance
 * fields to the inherited profile. The enum properties are not data members themselves. Each is
 * written and read through an internal string member that converts it with the JsonSerialize and
 * JsonDeserialize extensions. Both constructors set RootPrivileges to true.
 */
using System.Runtime.Serialization;
using Okta.Devices.SDK.Signals;
using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK.Serialization
{
    [DataContract]
    public class OktaAuthenticatorDevice : OktaDeviceProfile
    {
        public OktaAuthenticatorDevice()
        {
            SetDefaultValues();
        }

        /// <summary>
        /// Copies the given profile through the base constructor, then applies the same default as
        /// the parameterless constructor.
        /// </summary>
        public OktaAuthenticatorDevice(OktaDeviceProfile profile) : base(profile)
        {
            SetDefaultValues();
        }

        [DataMember(Name = "id", EmitDefaultValue = false)]
        public string Id { get; set; }

        /// <summary>
        /// With EmitDefaultValue true, a false value is still written, so the three flags always
        /// appear in the output.
        /// </summary>
        [DataMember(Name = "secureHardwarePresent", EmitDefaultValue = true)]
        public bool SecureHardwarePresent { get; set; }

        [DataMember(Name = "rootPrivileges", EmitDefaultValue = true)]
        public bool RootPrivileges { get; set; }

        [DataMember(Name = "fullDiskEncryption", EmitDefaultValue = true)]
        public bool FullDiskEncryption { get; set; }

        /// <summary>
        /// Not marked as a data member; ScreenLockTypeString carries it in serialized form.
        /// </summary>
        public ScreenLockType ScreenLockType{ get; set; }
        public DiskEncryptionType DiskEncryptionType{ get; set; }

        [DataMember(Name = "screenLockType")]
        internal string ScreenLockTypeString
        {
            get { return ScreenLockType.JsonSerialize(); }
            // Incoming text is converted back into the enum, so reading this member also sets
            // ScreenLockType.
            set { ScreenLockType = value.JsonDeserialize<ScreenLockType>(); }
        }

        [DataMember(Name = "diskEncryptionType")]
        internal string DiskEncryptionTypeString
        {
            get { return DiskEncryptionType.JsonSerialize(); }
            set { DiskEncryptionType = value.JsonDeserialize<DiskEncryptionType>(); }
        }

        [DataMember(Name = "deviceAttestation", EmitDefaultValue = false)]
        public OktaAuthenticatorDeviceAttestation DeviceAttestation { get; set; }

        /// <summary>
        /// Left out of the output when null, as are the other members that set EmitDefaultValue to
        /// false.
        /// </summary>
        [DataMember(Name = "clientInstanceKey", EmitDefaultValue = false)]
        public EllipticCurveOrRsaKey ClientInstanceKey { get; set; }

        [DataMember(Name = "clientInstanceId", EmitDefaultValue = false)]
        public string ClientInstanceId{ get; set; }

        [DataMember(Name = "clientInstanceVersion", EmitDefaultValue = false)]
        public string ClientInstanceVersion{ get; set; }

        [DataMember(Name = "clientInstanceDeviceSdkVersion", EmitDefaultValue = false)]
        public string ClientInstanceSDKVersion { get; set; }

        [DataMember(Name = "clientInstanceBundleId", EmitDefaultValue = false)]
        public string ClientBundleId { get; set; }

        /// <summary>
        /// RootPrivileges stays true unless a caller clears it.
        /// </summary>
        void SetDefaultValues()
        {
            RootPrivileges = true;
        }
    }
}
