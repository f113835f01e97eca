using System.Collections;
using System.Collections.Generic;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Interface that defines basic operations on Okta signal data sets.
    /// </summary>
    public interface IDeviceSignals : IEnumerable<IDeviceSignal>
    {
        /// <summary>
        /// Gets the number of signals contained in this object.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Add a new signal frame to this signal data set object.
        /// </summary>
        /// <param name="signal">New signal frame object to finalize.</param>
        void AddSignal(IDeviceSignal signal);

        /// <summary>
        /// Add a signal to the set by Key and Value strings
        /// </summary>
        /// <param name="key">The name of the signal.</param>
        /// <param name="value">The value of the signal.</param>
        void AddSignal(string key, object value);

        /// <summary>
        /// Gets a signal by its Key value
        /// </summary>
        /// <param name="key">The name of the signal to find.</param>
        /// <returns>A signal object representing the requested signal or null otherwise.</returns>
        IDeviceSignal GetSignal(string key);

        /// <summary>
        /// Gets the encoded values of all the signals contained in this signal data.
        /// <para>This is a handy method to useful when serializing signals, e.g.: to CBOR.</para>
        /// The usage of this method requires that all the signals in this set were encoded
        /// or created with encoded version of the value specified in the <see cref="IDeviceSignal"/>.
        /// </summary>
        /// <returns>The dictionary of key and encoded value that was specified when the <see cref="IDeviceSignal"/> was created.</returns>
        IDictionary<string, object> GetEncodedSignals();
    }
}
