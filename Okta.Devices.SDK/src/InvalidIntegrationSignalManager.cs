namespace Okta.Devices.SDK
{
    using System.Threading;
    using System.Threading.Tasks;

    using Extensions;
    using Serialization;

    /// <summary>
    /// An integration that always returns the error message.
    /// </summary>
    /// <seealso cref="Okta.Devices.SDK.IPluginSignalManager" />
    public class InvalidIntegrationSignalManager : IPluginSignalManager
    {
        /// <summary>
        /// The error code to return to the server.
        /// </summary>
        private readonly int errorCode;

        /// <summary>
        /// The error message to return to the server.
        /// </summary>
        private readonly string errorMessage;

        /// <summary>
        /// The name of the integration.
        /// </summary>
        private readonly string name;

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidIntegrationSignalManager" /> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="errorCode">The error code.</param>
        /// <param name="errorMessage">The error message.</param>
        public InvalidIntegrationSignalManager(string name, int errorCode, string errorMessage)
        {
            // All three values are validated before any field is assigned, so an instance always
            // carries a name, a message and a non-default code.
            name.EnsureNotNullOrBlank(nameof(name));
            errorMessage.EnsureNotNullOrBlank(nameof(errorMessage));
            // Zero is rejected because it is the default for int, which ensures the returned error
            // always carries an explicit code.
            errorCode.EnsureNotDefault(nameof(errorCode));

            this.name = name;
            this.errorCode = errorCode;
            this.errorMessage = errorMessage;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidIntegrationSignalManager" /> class.
        /// </summary>
        /// <param name="pluginConfiguration">The plugin configuration.</param>
        /// <param name="errorCode">The error code.</param>
        /// <param name="errorMessage">The error message.</param>
        public InvalidIntegrationSignalManager(PluginConfiguration pluginConfiguration, int errorCode, string errorMessage)
            : this(pluginConfiguration?.Name, errorCode, errorMessage)
        {
            // Runs after the chained constructor has validated the name. Because of that, a null
            // pluginConfiguration fails validation there instead of reaching this line.
            this.Configuration = pluginConfiguration;
        }

        /// <summary>
        /// Gets the configuration.
        /// </summary>
        /// <value>
        /// The configuration.
        /// </value>
        public PluginConfiguration Configuration { get; }

        /// <summary>
        /// Determines whether the configuration is valid and the integration is available.
        /// </summary>
        /// <returns><c>True</c> if the integration is installed; otherwise <c>False</c>.</returns>
        public async Task<bool> IsIntegrationAvailable()
        {
            // Never available, whatever the configuration holds; callers get only the fixed error
            // from CollectPluginSignals.
            return false;
        }

        /// <summary>
        /// Collects the signals.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="deviceChallengeRequest">The device challenge request.</param>
        /// <returns>The signals.</returns>
        public async Task<IPluginSignal> CollectPluginSignals(CancellationToken cancellationToken, string deviceChallengeRequest = null)
        {
            // Return the error message providing enough detail to help troubleshoot the reason and suggest 
            // a potential resolution.
            return this.Configuration != null
                       ? PluginSignal.CreateError(this.Configuration, this.errorCode, this.errorMessage)
                       : PluginSignal.CreateError(this.name, this.errorCode, this.errorMessage);
        }
    }
}
