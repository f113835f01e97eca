using System.Collections.Generic;

namespace Okta.Devices.SDK.Communication.Cbor
{
    /// <summary>
    /// Represents a cbor binding model - PublicKey
    /// </summary>
    public class CborPublicKey : ICborModel
    {
        /// <summary>
        /// Represents a mapping of model properties to CBOR keys
        /// </summary>
        public Dictionary<string, object> MapEntries { get; } = new Dictionary<string, object>
        {
            { PublicKeyCborKey, null }
        };

        /// <summary>
        /// Map key on the wire; it must stay distinct from every other model's keys so GetCborModel
        /// can pick this type.
        /// </summary>
        public const string PublicKeyCborKey = "pk";

        /// <summary>
        /// Constructor
        /// </summary>
        public CborPublicKey(byte[] value)
        {
            Value = value;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public CborPublicKey()
        {
        }

        /// <summary>
        /// Null when unset or when the received value was not a byte string.
        /// </summary>
        public byte[] Value
        {
            get => MapEntries[PublicKeyCborKey] as byte[];
            set { MapEntries[PublicKeyCborKey] = value; }
        }

        /// <summary>
        /// Represents the keys used.
        /// </summary>
        public static HashSet<string> Keys { get; } = new HashSet<string> { PublicKeyCborKey };
    }
}
