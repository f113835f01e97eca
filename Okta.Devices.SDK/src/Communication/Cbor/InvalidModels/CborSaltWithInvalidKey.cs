/*
 * Holds salt bytes under a key name chosen by UseInvalidKeys in a single-entry map. When the CBOR
 * reader meets either name it builds this type with the flag off, so a map written as
 * {invalidSaltCborKey: bytes} reads back with MapEntries holding validSaltCborKey as null plus the
 * bytes under the invalid name, and Value returns null.
 */
using System.Collections.Generic;

namespace Okta.Devices.SDK.Communication.Cbor.InvalidModels
{
    /// <summary>
    /// The key name depends on UseInvalidKeys; MapEntries starts with only the matching name.
    /// </summary>
    internal class CborSaltWithInvalidKey : ICborModel
    {
        public Dictionary<string, object> MapEntries { get; } = new Dictionary<string, object>();

        public CborSaltWithInvalidKey(byte[] value)
            : this(true)
        {
            Value = value;
        }

        /// <summary>
        /// The CBOR reader calls this with false; the byte-array constructor passes true.
        /// </summary>
        public CborSaltWithInvalidKey(bool useInvalidKeys = true)
        {
            UseInvalidKeys = useInvalidKeys;

            if (MapEntries.Count < 1)
            {
                MapEntries.Add(SaltCborKey, null);
            }

            if (Keys.Count < 1)
            {
                // Flipping the flag between the two adds puts both names into the shared set.
                UseInvalidKeys = false;

                Keys.Add(SaltCborKey);

                UseInvalidKeys = true;

                Keys.Add(SaltCborKey);
            }

            // The flag is set again last, since filling Keys above may have changed it.
            UseInvalidKeys = useInvalidKeys;
        }

        public byte[] Value
        {
            get => MapEntries[SaltCborKey] as byte[];
            set { MapEntries[SaltCborKey] = value; }
        }

        public string SaltCborKey
        {
            get
            {
                if (!UseInvalidKeys)
                {
                    return "validSaltCborKey";
                }

                return "invalidSaltCborKey";
            }
        }

        public static HashSet<string> Keys { get; } = new HashSet<string>();

        public bool UseInvalidKeys { get; set; } = false;
    }
}
