using System.Collections.Generic;

namespace Okta.Devices.SDK.Communication.Cbor
{
    /// <summary>
    /// Represents a cbor binding model - BootstrapEnrollmentGrant
    /// </summary>
    public class CborBootstrapEnrollmentGrant : ICborModel
    {
        /// <summary>
        /// Represents a mapping of model properties to CBOR keys
        /// </summary>
        public Dictionary<string, object> MapEntries { get; } = new Dictionary<string, object>
        {
            { OTDTCborKey, null },
            { OrgUrlCborKey, null },
            { UserCborKey, null },
            { IssuerCborKey, null }
        };

        /// <summary>
        /// OTDT cbor key
        /// </summary>
        public const string OTDTCborKey = "t";

        /// <summary>
        /// OrgUrl cbor key
        /// </summary>
        public const string OrgUrlCborKey = "s";

        /// <summary>
        /// User cbor key
        /// </summary>
        public const string UserCborKey = "u";

        /// <summary>
        /// Issuer cbor key
        /// </summary>
        public const string IssuerCborKey = "i";

        /// <summary>
        /// Constructor
        /// </summary>
        public CborBootstrapEnrollmentGrant(string otdt, string orgUrl, CborUser user, string issuer)
        {
            // Each setter writes into MapEntries, which is what gets serialized.
            OTDT = otdt;
            OrgUrl = orgUrl;
            User = user;
            Issuer = issuer;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public CborBootstrapEnrollmentGrant()
        {
        }

        /// <summary>
        /// Returns null both when unset and when the stored value is not a string.
        /// </summary>
        public string OTDT
        {
            get => MapEntries[OTDTCborKey] as string;
            set { MapEntries[OTDTCborKey] = value; }
        }

        public string OrgUrl
        {
            get => MapEntries[OrgUrlCborKey] as string;
            set { MapEntries[OrgUrlCborKey] = value; }
        }

        /// <summary>
        /// After deserialization this holds whatever model the nested map's first key selected; the
        /// cast yields null if that is not a CborUser.
        /// </summary>
        public CborUser User
        {
            get => MapEntries[UserCborKey] as CborUser;
            set { MapEntries[UserCborKey] = value; }
        }

        public string Issuer
        {
            get => MapEntries[IssuerCborKey] as string;
            set { MapEntries[IssuerCborKey] = value; }
        }

        /// <summary>
        /// Represents the keys used.
        /// </summary>
        public static HashSet<string> Keys { get; } = new HashSet<string> { OTDTCborKey, OrgUrlCborKey, UserCborKey, IssuerCborKey };
    }
}
