using System;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Type of Okta individual signal frame, that carries pre-aggregate Signal data set.
    /// </summary>
    public interface IDeviceSignal
    {
        /// <summary>
        /// Gets the key of this Key value pair.
        /// </summary>
        string Key { get; }

        /// <summary>
        /// Gets the original value this signal holds as given to this interface
        /// Note: This signal MUST be encoded before it's serialized to output
        /// stream.
        /// </summary>
        object Value { get; }

        /// <summary>
        /// Gets encoded value of the signal, if this signal was created or parsed from
        /// an encoded message.
        /// </summary>
        object EncodedValue { get; }
    }
}
