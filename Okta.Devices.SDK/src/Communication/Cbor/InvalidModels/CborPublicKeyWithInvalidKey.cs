/*
 * Holds a public key's bytes in a one-entry map whose key name depends on UseInvalidKeys, giving a
 * key the regular public-key model never writes. The static Keys set, shared across instances,
 * receives both names the first time an instance is built; before that, a map carrying either name
 * has no model the CBOR reader can find.
 */
using System.Collections.Generic;

namespace Okta.Devices.SDK.Communication.Cbor.InvalidModels
{
    /// <summary>
    /// The key name depends on UseInvalidKeys; MapEntries starts with only the matching name.
    /// </summary>
    internal class CborPublicKeyWithInvalidKey : ICborModel
    {
        public Dictionary<string, object> MapEntries { get; } = new Dictionary<string, object>();

        public CborPublicKeyWithInvalidKey(byte[] value)
            : this(true)
        {
            Value = value;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public CborPublicKeyWithInvalidKey(bool useInvalidKeys = true)
        {
            UseInvalidKeys = useInvalidKeys;

            if (MapEntries.Count < 1)
            {
                // MapEntries is still empty when the constructor body runs, so this add always
                // happens.
                MapEntries.Add(PublicKeyCborKey, null);
            }

            if (Keys.Count < 1)
            {
                UseInvalidKeys = false;

                Keys.Add(PublicKeyCborKey);

                UseInvalidKeys = true;

                Keys.Add(PublicKeyCborKey);
            }

            // The flag is set again last, since filling Keys above may have changed it.
            UseInvalidKeys = useInvalidKeys;
        }

        public byte[] Value
        {
            // If the flag changed after construction, the Dictionary indexer throws
            // KeyNotFoundException here, while the setter adds a second entry.
            get => MapEntries[PublicKeyCborKey] as byte[];
            set { MapEntries[PublicKeyCborKey] = value; }
        }

        public string PublicKeyCborKey
        {
            get
            {
                if (!UseInvalidKeys)
                {
                    return "validPublicKeyCborKey";
                }

                return "invalidPublicKeyCborKey";
            }
        }

        public static HashSet<string> Keys { get; } = new HashSet<string>();

        public bool UseInvalidKeys { get; set; } = false;
    }
}
