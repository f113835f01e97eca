using System;

using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// A simple implementation of an <see cref="IDeviceSignal"/> structure.
    /// </summary>
    public class DeviceSignal : IDeviceSignal
    {
        /// <summary>
        /// The cache is filled on first read of EncodedValue.
        /// </summary>
        object encodedValue;

        /// <summary>
        /// Creates a <see cref="DeviceSignal"/> instance.
        /// </summary>
        /// <param name="key">The key identifier for the signal.</param>
        /// <param name="value">The signal value, which could be null, string, boolean, and other custom serializable objects.</param>
        public DeviceSignal(string key, object value)
        {
            key.EnsureNotNull(nameof(key));
            this.Key = key;
            this.Value = value;
        }

        /// <inheritdoc/>
        public string Key { get; }

        /// <inheritdoc/>
        public object Value { get; }

        /// <inheritdoc/>
        public object EncodedValue
        {
            get
            {
                return EnsureEncodedValue();
            }
        }

        object EnsureEncodedValue()
        {
            // With a null Value the encoded value stays null. A cached result is returned without
            // encoding again.
            if (encodedValue != null || Value == null)
            {
                return encodedValue;
            }

            if (Value is string stringValue)
            {
                encodedValue = stringValue;
            }
            else if (Value is Boolean boolValue)
            {
                // Booleans become the lowercase strings "true" and "false", not .NET's "True" and
                // "False".
                encodedValue = boolValue ? "true" : "false";
            }
            else if (Value is Enum)
            {
                encodedValue = Value.JsonSerializeEnum(Value.GetType());
            }
            else
            {
                // Other types pass through unchanged, to be serialized by whoever reads them.
                encodedValue = Value;
            }

            return encodedValue;
        }
    }
}
