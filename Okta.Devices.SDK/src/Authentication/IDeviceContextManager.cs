using Okta.Devices.SDK.Bindings;
using Okta.Devices.SDK.Credentials;
using Okta.Devices.SDK.WebClient.Payloads.Authentication;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Okta.Devices.SDK.Authentication
{
    /// <summary>
    /// Base interface for device context management object.
    /// </summary>
    internal interface IDeviceContextManager
    {
        /// <summary>
        /// Collect the default system signals.
        /// </summary>
        /// <param name="bindingEvent">Binding event details.</param>
        /// <param name="enrollment">Selected enrollment.</param>
        /// <returns>A collection of <see cref="IDeviceSignal"/>.</returns>
        Task<IDeviceSignals> CollectDefaultSignals(IBindingEvent bindingEvent, IDeviceEnrollment enrollment);

        /// <summary>
        /// Collects the signals from plugin integrations.
        /// </summary>
        /// <param name="bindingEvent">The binding event.</param>
        /// <returns>A collection of signal objects.</returns>
        Task<IEnumerable<IPluginSignal>> CollectIntegrationSignals(IBindingEvent bindingEvent);

        /// <summary>
        /// Get the enrollments based on the binding context.
        /// </summary>
        /// <param name="bindingEvent">Binding event from which the enrollments are filtered for.</param>
        /// <returns>Task with a list of <see cref="IDeviceEnrollment"/> for a user id with given organization details.</returns>
        Task<IEnumerable<IDeviceEnrollment>> GetEnrollmentsForEvent(IBindingEvent bindingEvent);

        /// <summary>
        /// If there are more than enrollment available, prompts the users
        /// to select from the list.
        /// </summary>
        /// <param name="bindingEvent">Binding event details.</param>
        /// <param name="enrollment">Selected enrollment.</param>
        /// <returns>Selected method from given enrollment.</returns>
        Task<IAuthenticatorVerificationMethod> SelectEnrollmentAndGetMethod(
            IBindingEvent bindingEvent,
            IDeviceEnrollment enrollment);

        /// <summary>
        /// API entry point for device context token generation.
        /// </summary>
        /// <param name="bindingEvent">The binding event.</param>
        /// <param name="customSignals">A collection of device signal objects.</param>
        /// <param name="pluginSignals">A collection of signals from plugin integrations.</param>
        /// <param name="enrollment">The selected enrollment.</param>
        /// <param name="credentialId">The credential Identifier object that will be used to sign.</param>
        /// <param name="credentialType">The credential type that is being requested to use for signing.</param>
        /// <returns>Encoded challenge response JWT.</returns>
        Task<IDeviceToken> GenerateDeviceContextToken(
            IBindingEvent bindingEvent,
            IDeviceSignals customSignals,
            IEnumerable<IPluginSignal> pluginSignals,
            IDeviceEnrollment enrollment,
            IDeviceCredentialIdentifier credentialId,
            VerificationCredentialType credentialType);

        /// <summary>
        /// API entry point for key authentication token generation.
        /// </summary>
        /// <param name="enrollment">The enrollment to be used for signing.</param>
        /// <param name="orgUrl">The organization url indicating where assertion is meant for.</param>
        /// <param name="correlationId">The correlation id to be used for telemetry.</param>
        /// <param name="silent">Whether the operation should occur silently and not prompt the user.</param>
        /// <returns>Encoded challenge response JWT.</returns>
        Task<IDeviceToken> GenerateKeyAuthenticationToken(
            IDeviceEnrollment enrollment,
            string orgUrl,
            string correlationId,
            bool silent);

        /// <summary>
        /// API entry point for key authentication token generation during enrollment bootstrap.
        /// </summary>
        /// <param name="enrollment">The enrollment to be used for signing.</param>
        /// <param name="orgUrl">The organization url indicating where assertion is meant for.</param>
        /// <param name="correlationId">The correlation id to be used for telemetry.</param>
        /// <returns>Encoded challenge response JWT.</returns>
        Task<IDeviceToken> GenerateEnrollmentBootstrappingKeyAuthenticationToken(
            IDeviceEnrollment enrollment,
            string orgUrl,
            string correlationId);

        /// <summary>
        /// Generates attestations for the Device Key
        /// </summary>
        /// <param name="deviceId">The server generated id.</param>
        /// <param name="organizationInformation">The organization information.</param>
        /// <param name="externalUrl">The external url of the tenant.</param>
        /// <param name="correlationId">The correlation id to be used for telemetry.</param>
        /// <returns>Encoded device attestation containing both device key and proof of possession key attestations.</returns>
        Task<IDeviceToken> GenerateDeviceKeyAttestation(
            string deviceId,
            IOrganizationInformation organizationInformation,
            string externalUrl,
            string correlationId);

        /// <summary>
        /// Resolves the credential of the requested type for an enrollment. fallbackToSilent allows
        /// a non-interactive credential to be used when the requested one is unavailable.
        /// </summary>
        Task<IDeviceCredentialIdentifier> GetDeviceCredential(
            IDeviceEnrollment enrollment,
            VerificationCredentialType credentialType,
            bool fallbackToSilent);
    }
}
