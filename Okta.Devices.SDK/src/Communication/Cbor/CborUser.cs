using System.Collections.Generic;

namespace Okta.Devices.SDK.Communication.Cbor
{
    /// <summary>
    /// Represents a cbor binding model - User
    /// </summary>
    public class CborUser : ICborModel
    {
        /// <summary>
        /// Represents a mapping of model properties to CBOR keys
        /// </summary>
        public Dictionary<string, object> MapEntries { get; } = new Dictionary<string, object>
        {
            { IdCborKey, null },
            { PreferredUsernameCborKey, null },
            { GivenNameCborKey, null },
            { FamilyNameCborKey, null }
        };

        /// <summary>
        /// Id cbor key
        /// </summary>
        public const string IdCborKey = "id";

        /// <summary>
        /// PreferredUsername cbor key
        /// </summary>
        public const string PreferredUsernameCborKey = "pun";

        /// <summary>
        /// GivenName cbor key
        /// </summary>
        public const string GivenNameCborKey = "gn";

        /// <summary>
        /// FamilyName cbor key
        /// </summary>
        public const string FamilyNameCborKey = "fn";

        /// <summary>
        /// Constructor
        /// </summary>
        public CborUser(string id, string preferredUsername, string givenName, string familyName)
        {
            // All four fields go into MapEntries; a null one is still written as a CBOR null
            // entry.
            Id = id;
            PreferredUsername = preferredUsername;
            GivenName = givenName;
            FamilyName = familyName;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public CborUser()
        {
        }

        /// <summary>
        /// Returns null both when unset and when the stored value is not a string.
        /// </summary>
        public string Id
        {
            get => MapEntries[IdCborKey] as string;
            set { MapEntries[IdCborKey] = value; }
        }

        public string PreferredUsername
        {
            get => MapEntries[PreferredUsernameCborKey] as string;
            set { MapEntries[PreferredUsernameCborKey] = value; }
        }

        public string GivenName
        {
            get => MapEntries[GivenNameCborKey] as string;
            set { MapEntries[GivenNameCborKey] = value; }
        }

        public string FamilyName
        {
            get => MapEntries[FamilyNameCborKey] as string;
            set { MapEntries[FamilyNameCborKey] = value; }
        }

        /// <summary>
        /// Represents the keys used.
        /// </summary>
        public static HashSet<string> Keys { get; } = new HashSet<string> { IdCborKey, PreferredUsernameCborKey, GivenNameCborKey, FamilyNameCborKey };
    }
}
