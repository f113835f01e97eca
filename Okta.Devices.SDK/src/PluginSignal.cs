/*
 * Holds one signal value or one error collected by a plugin and serializes it through data
 * contract attributes. The factory methods validate their inputs and build instances through the
 * protected constructor, which checks that the name is not blank. The signal factories copy the
 * configuration's type, format and location into a PluginConfigurationBase. The error factories
 * also check that the code is not the default value and that the error text is not blank. Error
 * text and collection time reach serialization through converting properties.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Serialization;
using Okta.Devices.SDK.Signals.Integrations;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// A signal, or an error, collected by a plugin integration.
    /// </summary>
    [DataContract]
    public class PluginSignal : IPluginSignal
    {
        /// <summary>
        /// Creates a copy of the given signal.
        /// </summary>
        /// <param name="copy">Signal to copy.</param>
        public PluginSignal(IPluginSignal copy)
            : this(copy?.Name, copy?.Configuration, copy?.TimeCollected ?? DateTime.UtcNow)
        {
            // A null copy sends a null name to the chained constructor's name check before these
            // lines read from copy. Configuration is taken as it is, without the
            // CheckConfiguration step.
            this.Signal = copy.Signal;
            this.Error = copy.Error;
            this.ErrorCode = copy.ErrorCode;
        }

        protected PluginSignal(string name, PluginConfigurationBase configuration, DateTime timeCollected)
        {
            name.EnsureNotNullOrBlank(nameof(name));
            this.Name = name;
            this.Configuration = configuration;
            this.TimeCollected = timeCollected;
        }

        /// <summary>
        /// EmitDefaultValue is true, so the name key is written even when the value is null.
        /// </summary>
        [DataMember(Name = "name", EmitDefaultValue = true)]
        public string Name { get; private set; }

        [DataMember(Name = "configuration", EmitDefaultValue = false)]
        public PluginConfigurationBase Configuration { get; private set; }

        [DataMember(Name = "signal", EmitDefaultValue = false)]
        public string Signal { get; private set; }

        /// <summary>
        /// Has no DataMember attribute, so it is serialized only through SerializedError.
        /// </summary>
        public string Error { get; private set; }

        /// <summary>
        /// Error text, base64 encoded for serialization.
        /// </summary>
        [DataMember(Name = "error", EmitDefaultValue = false)]
        public string SerializedError
        {
            get
            {
                if (this.Error != null)
                {
                    // The UTF-8 bytes are encoded as base64 without padding; for example, "ab"
                    // becomes "YWI" instead of "YWI=".
                    return EncodingExtensions.ToBase64NoPadding(Encoding.UTF8.GetBytes(this.Error));
                }

                return null;
            }

            set
            {
                // Null or empty input clears Error. An empty Error therefore serializes as "" and
                // comes back as null.
                this.Error = string.IsNullOrEmpty(value) ? null : Encoding.UTF8.GetString(EncodingExtensions.FromBase64(value));
            }
        }

        /// <summary>
        /// A zero code is the default and is left out; the error factories reject zero through
        /// EnsureNotDefault.
        /// </summary>
        [DataMember(Name = "errorCode", EmitDefaultValue = false)]
        public int ErrorCode { get; private set; }

        /// <summary>
        /// Serialized only through TimeCollectedTicks as a long value.
        /// </summary>
        public DateTime TimeCollected { get; private set; }

        [DataMember(Name = "timeCollected", EmitDefaultValue = false)]
        internal long TimeCollectedTicks
        {
            get
            {
                return SerializationExtensions.JsonSerialize(this.TimeCollected);
            }

            set
            {
                // On read, the long is turned back into a DateTime through the Unix-time
                // conversion.
                this.TimeCollected = SerializationExtensions.JsonDeserializeAsUnixTime(value);
            }
        }

        public static PluginSignal Create(PluginConfiguration configuration, string signal)
        {
            return Create(configuration, DateTime.UtcNow, signal);
        }

        public static PluginSignal Create(PluginConfiguration configuration, DateTime timeCollected, string signal)
        {
            // Arguments are evaluated left to right, so configuration.Name is read before
            // CheckConfiguration validates the configuration.
            return new PluginSignal(configuration.Name, CheckConfiguration(configuration), timeCollected) { Signal = signal };
        }

        public static PluginSignal Create(PluginConfiguration configuration, byte[] signal)
        {
            return Create(configuration, DateTime.UtcNow, signal);
        }

        public static PluginSignal Create(PluginConfiguration configuration, DateTime timeCollected, byte[] signal)
        {
            // Binary signals are stored as unpadded base64 text and pass through the string
            // overload.
            return Create(configuration, timeCollected, EncodingExtensions.ToBase64NoPadding(signal));
        }

        public static PluginSignal CreateError(string name, int errorCode, string error)
        {
            return CreateError(name, DateTime.UtcNow, errorCode, error);
        }

        public static PluginSignal CreateError(string name, IntegrationErrorCodes errorCode, string error)
        {
            return CreateError(name, (int)errorCode, error);
        }

        public static PluginSignal CreateError(string name, DateTime timeCollected, int errorCode, string error)
        {
            name.EnsureNotNullOrBlank(nameof(name));
            errorCode.EnsureNotDefault(nameof(errorCode));
            error.EnsureNotNullOrBlank(nameof(error));
            // Errors created from a name alone carry no configuration.
            return new PluginSignal(name, null, timeCollected) { ErrorCode = errorCode, Error = error };
        }

        public static PluginSignal CreateError(PluginConfiguration configuration, int errorCode, string error)
        {
            return CreateError(configuration, DateTime.UtcNow, errorCode, error);
        }

        public static PluginSignal CreateError(PluginConfiguration configuration, IntegrationErrorCodes errorCode, string error)
        {
            return CreateError(configuration, (int)errorCode, error);
        }

        public static PluginSignal CreateError(PluginConfiguration configuration, DateTime timeCollected, int errorCode, string error)
        {
            // The error fields are validated first, and the configuration is checked and attached
            // afterwards.
            var signal = CreateError(configuration.Name, timeCollected, errorCode, error);
            signal.Configuration = CheckConfiguration(configuration);
            return signal;
        }

        private static PluginConfigurationBase CheckConfiguration(PluginConfiguration configuration)
        {
            configuration.EnsureNotNull(nameof(configuration));
            configuration.Name.EnsureNotNullOrBlank(nameof(configuration.Name));
            configuration.Format.EnsureNotDefault(nameof(configuration.Format));
            configuration.Type.EnsureNotDefault(nameof(configuration.Type));
            // Only Type, Format and Location are copied into the stored configuration; the name
            // travels on the signal itself.
            return new PluginConfigurationBase(configuration.Type, configuration.Format, configuration.Location);
        }
    }
}
