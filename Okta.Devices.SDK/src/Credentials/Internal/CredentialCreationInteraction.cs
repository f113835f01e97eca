namespace Okta.Devices.SDK.Credentials.Internal
{
    using System;
    using Okta.Devices.SDK.Telemetry;
    using static Okta.Devices.SDK.Extensions.CredentialExtensions;

    /// <summary>
    /// User interaction for credential creation operations.
    /// </summary>
    /// <seealso cref="CredentialOperationInteraction" />
    internal class CredentialCreationInteraction : CredentialOperationInteraction
    {
        /// <summary>
        /// The usage context on these options is replaced after user interaction, so the field
        /// stays writable.
        /// </summary>
        private CredentialCreationOptions options;

        /// <summary>
        /// Initializes a new instance of the <see cref="CredentialCreationInteraction"/> class.
        /// </summary>
        /// <param name="methodType">Type of the verification method.</param>
        /// <param name="credentialOptions">The credential options.</param>
        /// <param name="domainContext">The domain context.</param>
        /// <param name="correlationId">The correlation identifier.</param>
        public CredentialCreationInteraction(
            VerificationCredentialType methodType,
            ICredentialOptions credentialOptions,
            string domainContext,
            string correlationId)
            : base(credentialOptions.CredentialEventHandler, domainContext, correlationId, TelemetryOperationKey.KeyCreation)
            => this.options = new CredentialCreationOptions(
                methodType, credentialOptions.KeyCreationFlags, credentialOptions.DefaultKeySize, credentialOptions.DefaultKeyType);

        /// <inheritdoc />
        protected override bool HasUserInteraction => this.options.IsUserPresenceKey;

        /// <inheritdoc />
        protected override bool IsPinFallback => this.options.IsPinFallback;

        /// <inheritdoc />
        protected override CredentialEventType CredentialEvent => CredentialEventType.KeyCreation;

        /// <inheritdoc />
        protected override CredentialUsageContext UsageContext
        {
            get => this.options.UsageContext;
            set => this.options.UsageContext = value;
        }

        /// <inheritdoc />
        protected override IDeviceCredential GetCredential(ICredentialManager credentialManager)
        {
            IDeviceCredential credential = null;
            // Creation may show platform UI for user presence keys, so it goes through the UI
            // thread helper; a non-interactive key is created inline.
            this.UseUIThreadForUserInteraction(() => { credential = credentialManager.CreateKey(this.options); });

            return credential;
        }

        /// <inheritdoc />
        protected override bool ShouldUseSandbox() => this.options.IsSandboxed;
    }
}
