namespace Okta.Devices.SDK.Credentials.Internal
{
    using System;
    using Okta.Devices.SDK.Telemetry;
    using static Okta.Devices.SDK.Extensions.CredentialExtensions;

    /// <summary>
    /// User interaction for credential access operations.
    /// </summary>
    internal class CredentialAccessInteraction : CredentialOperationInteraction
    {
        /// <summary>
        /// Holds the usage context that user interaction replaces, so it is not readonly.
        /// </summary>
        private CredentialAccessOptions options;

        /// <summary>
        /// Initializes a new instance of the <see cref="CredentialAccessInteraction"/> class.
        /// </summary>
        /// <param name="identifier">The key identifier.</param>
        /// <param name="credentialOptions">The credential options.</param>
        /// <param name="domainContext">The domain context.</param>
        /// <param name="correlationId">The correlation identifier.</param>
        public CredentialAccessInteraction(IDeviceCredentialIdentifier identifier, ICredentialOptions credentialOptions, string domainContext, string correlationId)
            : base(credentialOptions.CredentialEventHandler, domainContext, correlationId, TelemetryOperationKey.KeyAccess)
            => this.options = new CredentialAccessOptions(identifier);

        /// <inheritdoc />
        protected override CredentialUsageContext UsageContext
        {
            get { return this.options.UsageContext; }
            set { this.options.UsageContext = value; }
        }

        /// <inheritdoc />
        protected override bool HasUserInteraction => this.options.Identifer.IsUserPresenceKey();

        /// <inheritdoc />
        protected override bool IsPinFallback => this.options.Identifer.IsUVBioOrPinKey();

        /// <inheritdoc />
        protected override CredentialEventType CredentialEvent => CredentialEventType.KeyAccess;

        /// <summary>
        /// Executes the given action while ensuring that user interactions happen on the UI thread.
        /// </summary>
        /// <param name="action">The action.</param>
        public void UseCredential(Action<IDeviceCredential> action)
        {
            // The action runs with whatever Credential holds, so KeyInteraction must have loaded
            // it first.
            this.UseUIThreadForUserInteraction(() => { action.Invoke(this.Credential); });
        }

        /// <inheritdoc />
        protected override IDeviceCredential GetCredential(ICredentialManager credentialManager) => credentialManager.LoadKey(this.options);

        /// <inheritdoc />
        protected override bool ShouldUseSandbox() => this.options.Identifer.IsSandboxed;
    }
}
