/*
 * Holds device signals in a dictionary keyed by each signal's Key, so a later signal with the same
 * key replaces the earlier one. Lookup, enumeration, the encoded dictionary and the string form
 * all read that one map.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// A default collection for <see cref="IDeviceSignal"/> instances.
    /// </summary>
    public class DeviceSignals : IDeviceSignals
    {
        readonly IDictionary<string, IDeviceSignal> signals = new Dictionary<string, IDeviceSignal>();

        /// <inheritdoc/>
        public int Count => this.signals.Count;

        /// <inheritdoc/>
        public void AddSignal(IDeviceSignal signal)
        {
            if (signal != null)
            {
                // The indexer is used instead of Add so that a duplicate key overwrites rather
                // than throws. A null signal is ignored.
                this.signals[signal.Key] = signal;
            }
        }

        /// <inheritdoc/>
        public void AddSignal(string key, object value)
        {
            AddSignal(new DeviceSignal(key, value));
        }

        /// <inheritdoc/>
        public IDictionary<string, object> GetEncodedSignals()
        {
            // Builds a new dictionary on every call, mapping each stored signal's Key to its
            // EncodedValue.
            return this.signals.Values.ToDictionary(x => x.Key, x => x.EncodedValue);
        }

        /// <inheritdoc/>
        public IDeviceSignal GetSignal(string key)
        {
            // A missing key returns null instead of throwing. A null key still throws from
            // Dictionary.
            if (!this.signals.TryGetValue(key, out IDeviceSignal found))
            {
                return null;
            }

            return found;
        }

        /// <inheritdoc/>
        IEnumerator<IDeviceSignal> IEnumerable<IDeviceSignal>.GetEnumerator()
        {
            return this.signals.Values.GetEnumerator();
        }

        /// <inheritdoc/>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.signals.Values.GetEnumerator();
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            // For example, signals added as ("a", true) and ("b", "x") give "a=true,b=x", in
            // dictionary enumeration order.
            return string.Join(",", GetEncodedSignals().Select(v => $"{v.Key}={v.Value}"));
        }
    }
}
