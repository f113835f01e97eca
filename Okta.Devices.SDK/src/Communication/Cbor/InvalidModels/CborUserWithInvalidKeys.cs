/*
 * Models a user as a four-entry map whose key names each switch between a valid and an invalid
 * form with the one UseInvalidKeys flag. MapEntries, per instance, takes the four names current
 * when the constructor runs, and the static Keys set, shared by all instances, is filled once with
 * all eight names by the first construction. The CBOR reader matches a map's first key against
 * Keys and builds this type with the flag off, so maps keyed by either form resolve here once any
 * instance exists.
 */
using System.Collections.Generic;

namespace Okta.Devices.SDK.Communication.Cbor.InvalidModels
{
    internal class CborUserWithInvalidKeys : ICborModel
    {
        public Dictionary<string, object> MapEntries { get; } = new Dictionary<string, object>();

        /// <summary>
        /// Chains to this(true), so all four values go under the invalid names.
        /// </summary>
        public CborUserWithInvalidKeys(string id, string preferredUsername, string givenName, string familyName)
            : this(true)
        {
            Id = id;
            PreferredUsername = preferredUsername;
            GivenName = givenName;
            FamilyName = familyName;
        }

        public CborUserWithInvalidKeys(bool useInvalidKeys = true)
        {
            UseInvalidKeys = useInvalidKeys;

            // MapEntries starts with the four names matching useInvalidKeys.
            if (MapEntries.Count < 1)
            {
                MapEntries.Add(IdCborKey, null);
                MapEntries.Add(PreferredUsernameCborKey, null);
                MapEntries.Add(GivenNameCborKey, null);
                MapEntries.Add(FamilyNameCborKey, null);
            }

            // After the first construction Keys holds eight names, so later constructors skip this
            // block whatever their flag.
            if (Keys.Count < 1)
            {
                UseInvalidKeys = false;

                Keys.Add(IdCborKey);
                Keys.Add(PreferredUsernameCborKey);
                Keys.Add(GivenNameCborKey);
                Keys.Add(FamilyNameCborKey);

                // Switching the flag here makes the four key getters below return the invalid
                // names for the second round of adds.
                UseInvalidKeys = true;

                Keys.Add(IdCborKey);
                Keys.Add(PreferredUsernameCborKey);
                Keys.Add(GivenNameCborKey);
                Keys.Add(FamilyNameCborKey);
            }

            // The flag is set again last, since filling Keys above may have changed it.
            UseInvalidKeys = useInvalidKeys;
        }
        
        /// <summary>
        /// Each property resolves its key name at call time, so after a later flag change the
        /// lookup misses and Dictionary throws KeyNotFoundException, while a set adds a fresh entry
        /// beside the old one.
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

        public string IdCborKey
        {
            get
            {
                if (!UseInvalidKeys)
                {
                    return "validIdCborKey";
                }

                return "invalidIdCborKey";
            }
        }

        public string PreferredUsernameCborKey
        {
            get
            {
                if (!UseInvalidKeys)
                {
                    return "validPreferredUsernameCborKey";
                }

                return "invalidPreferredUsernameCborKey";
            }
        }

        public string GivenNameCborKey
        {
            get
            {
                if (!UseInvalidKeys)
                {
                    return "validGivenNameCborKey";
                }

                return "invalidGivenNameCborKey";
            }
        }

        public string FamilyNameCborKey
        {
            get
            {
                if (!UseInvalidKeys)
                {
                    return "validFamilyNameCborKey";
                }

                return "invalidFamilyNameCborKey";
            }
        }

        public static HashSet<string> Keys { get; } = new HashSet<string>();

        public bool UseInvalidKeys { get; set; } = false;
    }
}
