namespace Okta.Devices.SDK.Authenticator.Integrations
{
    /// <inheritdoc />
    public class AuthenticatorPluginConfiguration : IAuthenticatorPluginConfiguration
    {
        /// <summary>
        /// Milliseconds.
        /// </summary>
        private const int DefaultSignalCollectionTimeout = 1000;

        /// <summary>
        /// Seconds; 3600 is one hour.
        /// </summary>
        private const int DefaultReinitInterval = 3600;

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthenticatorPluginConfiguration"/> class.
        /// </summary>
        /// <param name="pluginDirectory">The directory of the plugin path.</param>
        /// <param name="requireFreshSignal">Indicates whether or not fresh signal is required.</param>
        public AuthenticatorPluginConfiguration(string pluginDirectory, bool requireFreshSignal)
            : this(pluginDirectory, requireFreshSignal, DefaultSignalCollectionTimeout, DefaultReinitInterval)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthenticatorPluginConfiguration"/> class.
        /// </summary>
        /// <param name="pluginDirectory">The directory of the plugin path.</param>
        /// <param name="signalCollectionTimeout">The signal collection timeout in milliseconds.</param>
        public AuthenticatorPluginConfiguration(string pluginDirectory, int signalCollectionTimeout)
            : this(pluginDirectory, true, signalCollectionTimeout, DefaultReinitInterval)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthenticatorPluginConfiguration"/> class.
        /// </summary>
        /// <param name="pluginDirectory">The directory of the plugin path.</param>
        /// <param name="requireFreshSignal">Indicates whether or not fresh signal is required.</param>
        /// <param name="signalCollectionTimeout">The signal collection timeout in milliseconds.</param>
        /// <param name="reinitializationInterval">The reinitialization interval in seconds.</param>
        protected AuthenticatorPluginConfiguration(string pluginDirectory, bool requireFreshSignal, int signalCollectionTimeout, int reinitializationInterval)
        {
            this.PluginDirectory = pluginDirectory;
            this.RequireFreshSignal = requireFreshSignal;
            this.SignalCollectionTimeout = signalCollectionTimeout;
            this.ReinitializationInterval = reinitializationInterval;
        }

        /// <inheritdoc />
        public string PluginDirectory { get; }

        /// <inheritdoc />
        public bool RequireFreshSignal { get; }

        /// <inheritdoc />
        public int SignalCollectionTimeout { get; }

        /// <inheritdoc />
        public int ReinitializationInterval { get; }
    }

    /// <summary>
    /// No plugin directory and no fresh signal required, with default timeout and interval.
    /// </summary>
    internal class DefaultAuthenticatorPluginConfiguration : AuthenticatorPluginConfiguration
    {
        public DefaultAuthenticatorPluginConfiguration()
            : base(null, false)
        {
        }
    }
}
