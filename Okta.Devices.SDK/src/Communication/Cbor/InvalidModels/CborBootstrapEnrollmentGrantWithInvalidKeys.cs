using System.Collections.Generic;

namespace Okta.Devices.SDK.Communication.Cbor.InvalidModels
{
    /// <summary>
    /// Keys depend on UseInvalidKeys, so MapEntries and the static Keys must be filled through the
    /// property getters, not constants.
    /// </summary>
    internal class CborBootstrapEnrollmentGrantWithInvalidKeys : ICborModel
    {
        public Dictionary<string, object> MapEntries { get; } = new Dictionary<string, object>();

        /// <summary>
        /// Constructor
        /// </summary>
        public CborBootstrapEnrollmentGrantWithInvalidKeys(string otdt, string orgUrl, CborUserWithInvalidKeys user, string issuer)
            : this(true)
        {
            OTDT = otdt;
            OrgUrl = orgUrl;
            User = user;
            Issuer = issuer;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="useInvalidKeys"> Specifies if invalid keys will be used. If set to false the value of <see cref="OTDTCborKey"/> will be "validOTDTCborKey" </param>
        public CborBootstrapEnrollmentGrantWithInvalidKeys(bool useInvalidKeys = true)
        {
            UseInvalidKeys = useInvalidKeys;

            // MapEntries is empty here, so this always runs; it adds the key names matching
            // useInvalidKeys.
            if (MapEntries.Count < 1)
            {
                MapEntries.Add(OTDTCborKey, null);
                MapEntries.Add(OrgUrlCborKey, null);
                MapEntries.Add(UserCborKey, null);
                MapEntries.Add(IssuerCborKey, null);
            }

            // Keys is static and shared, so it is filled only by the first instance constructed;
            // until then GetCborModel cannot match this type.
            if (Keys.Count < 1)
            {
                UseInvalidKeys = false;

                Keys.Add(OTDTCborKey);
                Keys.Add(OrgUrlCborKey);
                Keys.Add(UserCborKey);
                Keys.Add(IssuerCborKey);

                // Switching the flag makes the following adds register the "invalid" names as
                // well, so both variants are recognised.
                UseInvalidKeys = true;

                Keys.Add(OTDTCborKey);
                Keys.Add(OrgUrlCborKey);
                Keys.Add(UserCborKey);
                Keys.Add(IssuerCborKey);
            }

            // The flag is set again last, since filling Keys above may have changed it.
            UseInvalidKeys = useInvalidKeys;
        }

        /// <summary>
        /// OTDT cbor key
        /// </summary>
        public string OTDTCborKey
        {
            get
            {
                if (!UseInvalidKeys)
                {
                    return "validOTDTCborKey";
                }

                return "invalidOTDTCborKey";
            }
        }

        /// <summary>
        /// OrgUrl cbor key
        /// </summary>
        public string OrgUrlCborKey
        {
            get
            {
                if (!UseInvalidKeys)
                {
                    return "validOrgUrlCborKey";
                }

                return "invalidOrgUrlCborKey";
            }
        }

        /// <summary>
        /// User cbor key
        /// </summary>
        public string UserCborKey
        {
            get
            {
                if (!UseInvalidKeys)
                {
                    return "validUserCborKey";
                }

                return "invalidUserCborKey";
            }
        }

        /// <summary>
        /// Issuer cbor key
        /// </summary>
        public string IssuerCborKey
        {
            get
            {
                if (!UseInvalidKeys)
                {
                    return "validIssuerCborKey";
                }

                return "invalidIssuerCborKey";
            }
        }

        /// <summary>
        /// Looks up the key for the current flag; if that name was not added to MapEntries the
        /// getter throws KeyNotFoundException.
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

        public CborUserWithInvalidKeys User
        {
            get => MapEntries[UserCborKey] as CborUserWithInvalidKeys;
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
        public static HashSet<string> Keys { get; } = new HashSet<string>();

        /// <summary>
        /// Changing this after construction changes which MapEntries key every property reads and
        /// writes.
        /// </summary>
        public bool UseInvalidKeys { get; set; } = false;
    }
}
