/*
 * Wraps the platform credential manager so that key creation, signing, token signing and key
 * removal each run inside an interaction object. That object sets up the sandbox, asks the event
 * handler for user presence when the key needs it, and reports telemetry and a final credential
 * event when disposed. Creation and access build a fresh interaction per call and dispose it in a
 * finally block. Both signing paths go through DoKeyInteractionWithRetry, which re-runs
 * DoKeyInteraction with growing delays for retriable cryptographic errors. The caller's work on
 * the key is passed in as an action and runs only after a credential has been loaded.
 */
namespace Okta.Devices.SDK.Credentials
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Okta.Devices.SDK.Credentials.Internal;
    using Okta.Devices.SDK.Exceptions;
    using Okta.Devices.SDK.Extensions;
    using Okta.Devices.SDK.Extensions.Error;
    using Okta.Devices.SDK.Identity;
    using Okta.Devices.SDK.Serialization;

    using static Okta.Devices.SDK.Extensions.CredentialExtensions;

    /// <summary>
    /// Manager for accessing the native device id key.
    /// </summary>
    /// <seealso cref="ICredentialManagerAbstraction" />
    internal class CredentialManagerAbstraction : ICredentialManagerAbstraction
    {
        /// <summary>
        /// Base delay for retries; the wait before a retry is this value times the retry count, so
        /// 300 ms before the second attempt and 600 ms before the third.
        /// </summary>
        private const int KeyAccessRetryDelayMilliseconds = 300;
        /// <summary>
        /// Number of retries allowed after the first attempt, giving at most three attempts in
        /// total.
        /// </summary>
        private const int KeyAccessRetryMax = 2;

        /// <summary>
        /// Platform error codes on an OktaCryptographicException that DoKeyInteractionWithRetry
        /// retries; an exception with any other code propagates at once.
        /// </summary>
        private static readonly PlatformErrorCode[] RetriableKeyAccessErrors = new[]
        {
            PlatformErrorCode.IntermittentInternalError,
        };

        private readonly ICredentialManager credentialManager;
        private readonly IAuthenticatorSandbox sandbox;
        private readonly ICredentialOptions credentialOptions;

        /// <summary>
        /// Initializes a new instance of the <see cref="CredentialManagerAbstraction"/> class.
        /// </summary>
        /// <param name="credentialManager">The credential manager.</param>
        /// <param name="sandbox">The authenticator sandbox.</param>
        /// <param name="credentialOptions">The credential options.</param>
        public CredentialManagerAbstraction(
            ICredentialManager credentialManager,
            IAuthenticatorSandbox sandbox,
            ICredentialOptions credentialOptions)
        {
            this.credentialManager = credentialManager;
            this.sandbox = sandbox;
            this.credentialOptions = credentialOptions;
        }

        /// <inheritdoc />
        public bool SupportsHardwareKeys => this.credentialManager.SupportsHardwareKeys;

        /// <inheritdoc />
        public async Task<(IDeviceCredentialIdentifier, JSonWebKey)> CreateCredential(
           VerificationCredentialType methodType, string externalUrl, string correlationId)
        {
            CredentialOperationInteraction interaction = null;

            try
            {
                // Built inside the try so that a constructor failure is also reported; interaction
                // then stays null, and the description below relies on null-conditional access.
                interaction = new CredentialCreationInteraction(
                    methodType, this.credentialOptions, externalUrl, correlationId);

                await interaction.KeyInteraction(this.sandbox, this.credentialManager).ConfigureAwait(false);

                // The identifier and the JSON web key are built before the finally block disposes
                // the interaction, which also disposes its Credential.
                return (
                    new KeyStoreCredentialIdentifier(
                        interaction.Credential.Id, interaction.Credential.Provider, interaction.UseSandbox, interaction.Credential.KeyType),
                    interaction.Credential.ToJsonWebKey());
            }
            catch (Exception e) when (!e.IsCritical())
            {
                var description = $"Failed to create key {methodType}, {e.HResult}, "
                    + $"{interaction?.Credential?.Id}, {interaction?.Credential?.Provider}, {interaction?.Credential?.KeyType}, {interaction?.UseSandbox}.";
                OktaAuthenticator.Telemetry.ReportError(description, e);

                // Rethrows the original exception after the telemetry report; critical exceptions
                // skip the report entirely.
                throw;
            }
            finally
            {
                interaction?.Dispose();
            }
        }

        /// <inheritdoc />
        public async Task<byte[]> CreateSignature(IDeviceCredentialIdentifier credentialId, byte[] data, string hashAlgorithm, string externalUrl, string correlationId)
        {
            // Set by the closure during the attempt that succeeds; each attempt that reaches the
            // action overwrites it.
            byte[] signature = null;

            await this.DoKeyInteractionWithRetry(
                credentialId,
                externalUrl,
                correlationId,
                credential => { signature = credential.HashAndSignData(data, hashAlgorithm); },
                RetriableKeyAccessErrors).ConfigureAwait(false);

            return signature;
        }

        /// <inheritdoc />
        public async Task SignDeviceToken<T>(IDeviceCredentialIdentifier credentialId, DeviceTokenBase<T> token, string externalUrl, string correlationId)
            where T : JsonWebTokenPayload
        {
            await this.DoKeyInteractionWithRetry(
                credentialId,
                externalUrl,
                correlationId,
                credential => { token.CreateSignature(credential); },
                RetriableKeyAccessErrors).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public bool RemoveCredential(IDeviceCredentialIdentifier credentialId)
        {
            // The interaction picks the sandbox from the identifier's IsSandboxed flag before
            // asking the manager to remove the key, and the result is the manager's own success
            // flag.
            using (CredentialRemovalInteraction interaction = new CredentialRemovalInteraction(credentialId))
            {
                return interaction.KeyInteraction(this.sandbox, this.credentialManager);
            }
        }

        /// <summary>
        /// Internal do key interaction with retry.
        /// </summary>
        /// <param name="credentialId">The credential identifier.</param>
        /// <param name="externalUrl">The external URL.</param>
        /// <param name="correlationId">The correlation identifier.</param>
        /// <param name="interaction">The interaction.</param>
        /// <param name="retriableErrors">The retriable errors.</param>
        private async Task DoKeyInteractionWithRetry(IDeviceCredentialIdentifier credentialId, string externalUrl, string correlationId, Action<IDeviceCredential> interaction, PlatformErrorCode[] retriableErrors)
        {
            int retries = 0;

            while (true)
            {
                // The first attempt runs without waiting.
                if (retries > 0)
                {
                    await Task.Delay(retries * KeyAccessRetryDelayMilliseconds).ConfigureAwait(false);
                }

                try
                {
                    // Only an OktaCryptographicException is caught, and only while retries remain
                    // and its code is retriable (a null list retries every code). Anything else,
                    // including the OktaBindingException for a missing key, leaves the loop at
                    // once.
                    await this.DoKeyInteraction(credentialId, externalUrl, correlationId, interaction).ConfigureAwait(false);
                }
                catch (OktaCryptographicException cryptException)
                    when (retries < KeyAccessRetryMax && (retriableErrors == null || retriableErrors.Contains(cryptException.ErrorCode)))
                {
                    // The increment sits inside the log message, so this line also advances the
                    // counter that ends the loop; removing it would make the loop retry forever.
                    OktaAuthenticator.Logger.WriteInfoEx($"Retrying key access error {cryptException.HResult} for {++retries}. time.");
                    continue;
                }
                // Reached only after a successful attempt.
                break;
            }
        }

        /// <summary>
        /// Does a key interaction.
        /// </summary>
        /// <param name="credentialId">The credential id.</param>
        /// <param name="externalUrl">The external URL.</param>
        /// <param name="correlationId">The correlation identifier.</param>
        /// <param name="interaction">The interaction.</param>
        private async Task DoKeyInteraction(IDeviceCredentialIdentifier credentialId, string externalUrl, string correlationId, Action<IDeviceCredential> interaction)
        {
            CredentialAccessInteraction credInteraction = null;
            try
            {
                // A new interaction is built for each attempt, so each try gets its own telemetry
                // operation and its own final event update.
                credInteraction = new CredentialAccessInteraction(
                    credentialId, this.credentialOptions, externalUrl, correlationId);

                await credInteraction.KeyInteraction(this.sandbox, this.credentialManager).ConfigureAwait(false);

                // KeyInteraction returns false rather than throwing when the key is absent or the
                // user interaction reports an error. In both cases Credential is null here, so
                // that outcome is turned into an OktaBindingException.
                if (credInteraction.Credential == null)
                {
                    var exceptionMessage = $"Failed to load key {credentialId.Id}:{credentialId.Provider}:{credentialId.IsSandboxed}";
                    OktaAuthenticator.Logger.WriteWarningEx(exceptionMessage);
                    credInteraction.SetFailure(PlatformErrorCode.KeyNotFound);
                    throw new OktaBindingException(exceptionMessage, OktaBindingFailureReason.CredentialNotFound);
                }

                // The caller's action runs on the UI thread when the key needs user presence and
                // an application interaction is available; otherwise it runs on the current
                // thread.
                credInteraction.UseCredential(interaction);
            }
            catch (Exception e) when (!e.IsCritical())
            {
                credInteraction.SetFailure(e);
                throw;
            }
            finally
            {
                // Dispose sends the final credential event with the recorded error code, closes
                // the telemetry operation and disposes the loaded credential, so the action must
                // finish before this point.
                credInteraction?.Dispose();
            }
        }
    }
}
