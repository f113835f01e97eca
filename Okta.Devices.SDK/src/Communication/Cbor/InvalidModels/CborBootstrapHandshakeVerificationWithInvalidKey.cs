/*
 * Builds a one-entry message map whose key name flips between a valid and an invalid form with
 * UseInvalidKeys. MapEntries, per instance, holds the name current at construction; the static
 * Keys set, shared by all instances, gets both names from the first constructor run and is what
 * the CBOR reader consults to pick this type.
 */
using System.Collections.Generic;

namespace Okta.Devices.SDK.Communication.Cbor.InvalidModels
{
    /// <summary>
    /// MapEntries is filled in the constructor with the key name matching useInvalidKeys.
    /// </summary>
    internal class CborBootstrapHandshakeVerificationWithInvalidKey : ICborModel
    {
        public Dictionary<string, object> MapEntries { get; } = new Dictionary<string, object>();

        /// <summary>
        /// Chains to this(true), so the message is stored under the invalid name.
        /// </summary>
        public CborBootstrapHandshakeVerificationWithInvalidKey(string message)
            : this(true)
        {
            Message = message;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public CborBootstrapHandshakeVerificationWithInvalidKey(bool useInvalidKeys = true)
        {
            UseInvalidKeys = useInvalidKeys;

            if (MapEntries.Count < 1)
            {
                MapEntries.Add(BootstrapHandshakeVerificationCborKey, null);
            }

            // Only the first construction per process fills Keys, adding both names by flipping
            // the flag between the two adds.
            if (Keys.Count < 1)
            {
                UseInvalidKeys = false;

                Keys.Add(BootstrapHandshakeVerificationCborKey);

                UseInvalidKeys = true;

                Keys.Add(BootstrapHandshakeVerificationCborKey);
            }

            // The flag is set again last, since filling Keys above may have changed it.
            UseInvalidKeys = useInvalidKeys;
        }

        public string Message
        {
            get => MapEntries[BootstrapHandshakeVerificationCborKey] as string;
            set { MapEntries[BootstrapHandshakeVerificationCborKey] = value; }
        }

        /// <summary>
        /// Read on each access, so flipping UseInvalidKeys later makes Message look up a name
        /// MapEntries doesn't hold.
        /// </summary>
        public string BootstrapHandshakeVerificationCborKey
        {
            get
            {
                if (!UseInvalidKeys)
                {
                    return "validBootstrapHandshakeVerificationCborKey";
                }

                return "invalidBootstrapHandshakeVerificationCborKey";
            }
        }

        public static HashSet<string> Keys { get; } = new HashSet<string>();

        public bool UseInvalidKeys { get; set; } = false;
    }
}
