using System.Collections.Generic;

namespace Okta.Devices.SDK.Communication.Cbor
{
    /// <summary>
    /// Represents a cbor binding model - BootstrapHandshakeVerification
    /// </summary>
    public class CborBootstrapHandshakeVerification : ICborModel
    {
        /// <summary>
        /// Represents a mapping of model properties to CBOR keys
        /// </summary>
        public Dictionary<string, object> MapEntries { get; } = new Dictionary<string, object>
        {
            { BootstrapHandshakeVerificationCborKey, null },
        };

        /// <summary>
        /// Map key on the wire; renaming it breaks messages exchanged with peers that use the old
        /// name.
        /// </summary>
        public const string BootstrapHandshakeVerificationCborKey = "msg";

        /// <summary>
        /// Constructor
        /// </summary>
        public CborBootstrapHandshakeVerification(string message)
        {
            Message = message;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public CborBootstrapHandshakeVerification()
        {
        }
 
        /// <summary>
        /// Null until set; deserialization overwrites it with the received value.
        /// </summary>
        public string Message
        {
            get => MapEntries[BootstrapHandshakeVerificationCborKey] as string;
            set { MapEntries[BootstrapHandshakeVerificationCborKey] = value; }
        }

        /// <summary>
        /// Represents the keys used.
        /// </summary>
        public static HashSet<string> Keys { get; } = new HashSet<string> { BootstrapHandshakeVerificationCborKey };
    }
}
