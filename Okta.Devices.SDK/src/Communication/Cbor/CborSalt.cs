using System.Collections.Generic;

namespace Okta.Devices.SDK.Communication.Cbor
{
    /// <summary>
    /// Represents a cbor binding model - Salt
    /// </summary>
    public class CborSalt : ICborModel
    {
        /// <summary>
        /// Represents a mapping of model properties to CBOR keys
        /// </summary>
        public Dictionary<string, object> MapEntries { get; } = new Dictionary<string, object>
        {
            { SaltCborKey, null }
        };

        /// <summary>
        /// Map key on the wire; it must not clash with other models' keys, as the first key selects
        /// the model.
        /// </summary>
        public const string SaltCborKey = "st";

        /// <summary>
        /// Constructor
        /// </summary>
        public CborSalt(byte[] value)
        {
            Value = value;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public CborSalt()
        {
        }

        /// <summary>
        /// Null when unset or when the received value was not a byte string.
        /// </summary>
        public byte[] Value
        {
            get => MapEntries[SaltCborKey] as byte[];
            set { MapEntries[SaltCborKey] = value; }
        }
        
        /// <summary>
        /// Represents the keys used.
        /// </summary>
        public static HashSet<string> Keys { get; } = new HashSet<string> { SaltCborKey };
    }
}
