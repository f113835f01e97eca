namespace Okta.Devices.SDK.Credentials.Internal
{
    /// <summary>
    /// Contains the interaction which needs to
    /// take place with the <see cref="IAuthenticatorSandbox">Sandbox</see> and
    /// the <see cref="ICredentialManager">Key Manager</see> to perform an operation
    /// on a credential.
    /// </summary>
    internal class CredentialRemovalInteraction : CredentialManagerInteraction
    {
        /// <summary>
        /// Only the identifier is kept; removal has no user interaction, events or telemetry
        /// tracking.
        /// </summary>
        private readonly IDeviceCredentialIdentifier credentialIdentitifer;

        /// <summary>
        /// Initializes a new instance of the <see cref="CredentialRemovalInteraction"/> class.
        /// </summary>
        /// <param name="credentialIdentitifer">The credential identitifer.</param>
        public CredentialRemovalInteraction(IDeviceCredentialIdentifier credentialIdentitifer)
            => this.credentialIdentitifer = credentialIdentitifer;

        /// <summary>
        /// Removes a credential.
        /// </summary>
        /// <param name="sandbox">The sandbox.</param>
        /// <param name="credentialManager">The credential manager.</param>
        /// <returns><c>true</c> if removal succeeded; <c>false</c> otherwise.</returns>
        public bool KeyInteraction(IAuthenticatorSandbox sandbox, ICredentialManager credentialManager)
        {
            // The sandbox must be set up from the identifier's sandbox flag before removal so the
            // key is looked up in the right store.
            this.InitializeSandbox(sandbox);
            return credentialManager.RemoveKey(this.credentialIdentitifer);
        }

        /// <inheritdoc/>
        protected override bool ShouldUseSandbox() => this.credentialIdentitifer.IsSandboxed;
    }
}
