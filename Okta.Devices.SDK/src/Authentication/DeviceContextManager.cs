/*
 * Builds the signed device tokens the SDK returns for binding challenges and device-key requests.
 * A challenge goes through three steps: GetEnrollmentsForEvent filters the stored enrollments by
 * the event's organization and method. SelectEnrollmentAndGetMethod picks a verification method
 * and writes its id back into the binding event. GenerateDeviceContextToken then combines
 * collected default signals, an optional MDM management assertion and any custom signals into a
 * challenge token. Key and attestation tokens skip signal collection and only look up a
 * credential. Every token is initialized and then signed by the credential manager. The storage
 * manager and certificate fetcher are the only state shared across calls; logging and telemetry go
 * through static members.
 */
using Okta.Devices.SDK.Credentials;
using Okta.Devices.SDK.Exceptions;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Extensions.Certificate;
using Okta.Devices.SDK.Identity;
using Okta.Devices.SDK.Serialization;
using Okta.Devices.SDK.Signals;
using Okta.Devices.SDK.Signals.Integrations;
using Okta.Devices.SDK.Telemetry;
using Okta.Devices.SDK.WebClient.Payloads;
using Okta.Devices.SDK.WebClient.Payloads.Authentication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Okta.Devices.SDK.Authentication
{
    /// <summary>
    /// Manager class for various services that the Okta Device SDK will use.
    /// </summary>
    internal class DeviceContextManager : IDeviceContextManager
    {
        /// <summary>
        /// Serves two roles: it collects integration signals, and its configuration supplies the
        /// signal collection timeout used for the management assertion.
        /// </summary>
        private readonly IPluginSignalManagerFactory pluginSignalManagerFactory;
        /// <summary>
        /// Signs every token produced here, inside InitializeToken.
        /// </summary>
        private readonly ICredentialManagerAbstraction credentialManager;
        /// <summary>
        /// Produces the default device signals, given the list of signals the server requested.
        /// </summary>
        private readonly IDeviceSignalProvider signalProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceContextManager"/> class.
        /// </summary>
        /// <param name="storageManager">The persistent storage manager to use.</param>
        /// <param name="signalProvider">The signals providers to use.</param>
        /// <param name="credentialManager">The secure manager of credentials in the device.</param>
        /// <param name="certificateFetcher">The certificate fetcher to use.</param>
        /// <param name="pluginSignalManagerFactory">The factory abstraction creating the integration plugin signal managers.</param>
        public DeviceContextManager(IStorageManager storageManager, IDeviceSignalProvider signalProvider, ICredentialManagerAbstraction credentialManager, ICertificateFetcher certificateFetcher, IPluginSignalManagerFactory pluginSignalManagerFactory)
        {
            storageManager.EnsureNotNull(nameof(storageManager));
            signalProvider.EnsureNotNull(nameof(signalProvider));
            credentialManager.EnsureNotNull(nameof(credentialManager));
            certificateFetcher.EnsureNotNull(nameof(certificateFetcher));
            pluginSignalManagerFactory.EnsureNotNull(nameof(pluginSignalManagerFactory));

            this.StorageManager = storageManager;
            this.signalProvider = signalProvider;
            this.credentialManager = credentialManager;
            this.CertificateFetcher = certificateFetcher;
            this.pluginSignalManagerFactory = pluginSignalManagerFactory;
        }

        /// <inheritdoc/>
        public IStorageManager StorageManager { get; private set; }

        /// <summary>
        /// Used only to find candidate MDM signing certificates and to check that their private
        /// keys can be reached.
        /// </summary>
        private ICertificateFetcher CertificateFetcher { get; set; }

        /// <inheritdoc/>
        public async Task<IDeviceSignals> CollectDefaultSignals(IBindingEvent bindingEvent, IDeviceEnrollment enrollment)
        {
            // Validation comes first because the following lines read TransactionId and
            // RequestedSignals. The enrollment argument is not checked here.
            ValidateBindingEvent(bindingEvent);

            OktaAuthenticator.Logger.WriteInfoEx($"Generating default device signals for request {bindingEvent.TransactionId}");

            IDeviceSignals signals;
            // This timed operation covers only the provider signals and the id, clientInstanceId
            // and nonce entries. The attestation below is timed separately in
            // CreateManagementAssertion. The null-conditional calls allow the telemetry to return
            // no operation.
            using (var signalOp = OktaAuthenticator.Telemetry.StartTimedOperation(TelemetryOperationKey.IntegrationSignalCollection))
            {
                OktaAuthenticator.Telemetry.AddOperationData(TelemetryDataKey.IntegrationName, "com.okta.deviceSignals");
                signals = this.signalProvider.GetSignals(bindingEvent.RequestedSignals);
                // The requested list goes to each helper together with the value. The client
                // instance id is passed as a lambda, so its storage lookup is left to the helper
                // rather than run up front.
                signals.CheckAndAddSignal("id", enrollment.DeviceId, bindingEvent.RequestedSignals);
                await signals.CheckAndGenerateSignalAsync("clientInstanceId", async () => await this.GetClientInstanceIdForOrganization(enrollment).ConfigureAwait(false), bindingEvent.RequestedSignals).ConfigureAwait(false);
                // The nonce is added whether or not it was requested, echoing the challenge nonce
                // back into the signals.
                signals.AddSignal(new DeviceSignal("nonce", bindingEvent.Nonce));
                // Success is recorded only once every step above has finished; an exception leaves
                // the status unset when the operation is disposed.
                signalOp?.SetStatus(TelemetryEventStatus.Success);
            }

            // The attestation value can be null when the event lists no MDM issuers or when no
            // certificate produced a signature.
            await signals.CheckAndGenerateSignalAsync("deviceAttestation", async () => await this.GenerateDeviceAttestation(bindingEvent).ConfigureAwait(false), bindingEvent.RequestedSignals).ConfigureAwait(false);

            OktaAuthenticator.Logger.WriteDebugEx($"Generated {signals.Count} default signals.");

            return signals;
        }

        /// <inheritdoc />
        public async Task<IEnumerable<IPluginSignal>> CollectIntegrationSignals(IBindingEvent bindingEvent)
        {
            // Signal providers are never collected by this method; if any were requested, they are
            // only logged as unknown.
            if (bindingEvent.RequestedSignalProviders.HasItems())
            {
                OktaAuthenticator.Logger.WriteWarningEx($"Unknown signal providers {bindingEvent.RequestedSignalProviders.GetNameList()} requested for {bindingEvent.TransactionId}");
            }

            // With no integrations requested, the method returns an empty sequence before any
            // plugin is touched.
            if (!bindingEvent.RequestedIntegrations.HasItems())
            {
                OktaAuthenticator.Logger.WriteInfoEx($"No integration signals to collect for {bindingEvent.TransactionId}");
                return Enumerable.Empty<IPluginSignal>();
            }

            // The default factory type is taken to mean no plugins exist, so an empty result is
            // returned even when integrations were requested.
            if (this.pluginSignalManagerFactory is DefaultPluginSignalManagerFactory)
            {
                OktaAuthenticator.Logger.WriteWarningEx($"No integration plugins configured on the client, not returning any integration signals for {bindingEvent.TransactionId}");
                return Enumerable.Empty<IPluginSignal>();
            }

            OktaAuthenticator.Logger.WriteInfoEx($"Collecting integration signals for request {bindingEvent.TransactionId}");

            // Only the requested integration names and the original challenge request are passed
            // to the plugins.
            return await this.pluginSignalManagerFactory.CollectIntegrationSignals(bindingEvent.RequestedIntegrations.GetNames(), bindingEvent.OriginalChallengeRequest).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public async Task<IEnumerable<IDeviceEnrollment>> GetEnrollmentsForEvent(IBindingEvent bindingEvent)
        {
            OktaAuthenticator.Logger.WriteInfoEx($"Loading enrollments for orgId {bindingEvent.OrgId} and orgDomain {bindingEvent.OrgUrl}");
            ValidateBindingEvent(bindingEvent);

            // OfType both narrows the loaded items to the interface and drops any null entries.
            var enrollments = (await this.StorageManager.GetAllAsync<DeviceEnrollment>().ConfigureAwait(false)).OfType<IDeviceEnrollment>();

            // An empty store returns here, before the OrgId check, so a device with no enrollments
            // never logs the missing-organization error.
            if (enrollments != null && enrollments.Count() == 0)
            {
                OktaAuthenticator.Logger.WriteInfoEx("Client is currently not enrolled in any organization.");
                return Enumerable.Empty<IDeviceEnrollment>();
            }

            // A missing organization id yields an empty result instead of an exception, unlike the
            // properties checked in ValidateBindingEvent.
            if (string.IsNullOrEmpty(bindingEvent.OrgId))
            {
                OktaAuthenticator.Logger.WriteErrorEx("Binding event did not specify organization id.");
                return Enumerable.Empty<IDeviceEnrollment>();
            }

            // The organization id is matched ordinally and case-insensitively, so "ABC" matches a
            // stored "abc". The filter is deferred and is re-run by Any below and by each later
            // enumeration.
            enrollments = enrollments.Where(e => e.OrganizationId.Equals(bindingEvent.OrgId, StringComparison.OrdinalIgnoreCase));
            if (!enrollments.Any())
            {
                OktaAuthenticator.Logger.WriteInfoEx($"Unable to find enrollment for orgId {bindingEvent.OrgId} and orgDomain {bindingEvent.OrgUrl}");
                return Enumerable.Empty<IDeviceEnrollment>();
            }

            // When the server names a method, only enrollments whose method id list contains that
            // exact id are kept. Example: stored method ids [m1, m2] with a request for m2 keeps
            // the enrollment; a request for m3 drops it.
            if (bindingEvent.SpecificMethodRequested)
            {
                enrollments = enrollments.Where(e => e.MethodEnrollmentIds.Contains(bindingEvent.MethodEnrollmentId));

                if (!enrollments.Any())
                {
                    OktaAuthenticator.Logger.WriteWarningEx($"Unable to find enrollment for orgId {bindingEvent.OrgId} and methodEnrollmentId {bindingEvent.MethodEnrollmentId}.");
                    return Enumerable.Empty<IDeviceEnrollment>();
                }
            }

            // The caller receives a deferred query over the loaded list, not a materialized
            // collection.
            return enrollments;
        }

        /// <inheritdoc/>
        public async Task<IAuthenticatorVerificationMethod> SelectEnrollmentAndGetMethod(IBindingEvent bindingEvent, IDeviceEnrollment enrollment)
        {
            // A null method leaves the binding event unchanged.
            var usedMethod = await this.GetMethodForEnrollment(bindingEvent, enrollment).ConfigureAwait(false);

            if (usedMethod != null)
            {
                // GenerateDeviceContext reads bindingEvent.MethodEnrollmentId when it builds the
                // token. Calling this method first is what puts the chosen method's id into the
                // signed challenge.
                bindingEvent.UpdateMethodsEnrollmentId(usedMethod.Id);
            }

            return usedMethod;
        }

        /// <inheritdoc/>
        public async Task<IDeviceToken> GenerateDeviceContextToken(IBindingEvent bindingEvent, IDeviceSignals customSignals, IEnumerable<IPluginSignal> pluginSignals, IDeviceEnrollment enrollment, IDeviceCredentialIdentifier credentialId, VerificationCredentialType credentialType)
        {
            // Always merge custom signals agaisnt dafault signals since apps should not be able to override values signed by the SDK
            IDeviceSignals signals = await this.MergeSignals(bindingEvent, enrollment, customSignals).ConfigureAwait(false);
            // The credential type decides the token type claim, and the credential signs the
            // result.
            return await this.GenerateDeviceContext(bindingEvent, credentialId, credentialType, enrollment, signals, pluginSignals).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task<IDeviceToken> GenerateKeyAuthenticationToken(IDeviceEnrollment enrollment, string orgUrl, string correlationId, bool silent)
        {
            // A silent request uses the proof-of-possession key; otherwise the bio/PIN key is
            // wanted. Passing fallbackToSilent as true still lets a non-silent request end up with
            // the proof-of-possession key.
            VerificationCredentialType credentialType = silent ? VerificationCredentialType.ProofOfPossession : VerificationCredentialType.UserVerificationBioOrPin;
            IDeviceCredentialIdentifier credentialId = await this.GetDeviceCredential(enrollment, credentialType, true).ConfigureAwait(false);

            if (credentialId == null)
            {
                // Null means no stored SignedNonce method of this enrollment held an acceptable
                // key.
                throw new OktaException($"Could not find any credential for enrollment {enrollment.AuthenticatorEnrollmentId}.");
            }

            // Issuer is the authenticator enrollment id, subject the user id and audience orgUrl.
            // The requester name is derived from orgUrl and the enrollment's external URL.
            return await this.GetDeviceKeyAccessToken(enrollment.AuthenticatorEnrollmentId, enrollment.UserId, orgUrl, orgUrl.GetKeyRequesterName(enrollment.ExternalUrl), correlationId, credentialId).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task<IDeviceToken> GenerateEnrollmentBootstrappingKeyAuthenticationToken(IDeviceEnrollment enrollment, string orgUrl, string correlationId)
        {
            // With fallback enabled, GetDeviceCredential tries the user-presence key, then the
            // bio/PIN key, then the proof-of-possession key.
            var credentialId = await this.GetDeviceCredential(enrollment, VerificationCredentialType.UserPresence, true).ConfigureAwait(false);

            if (credentialId == null)
            {
                throw new OktaException($"Could not find any credential for enrollment {enrollment.AuthenticatorEnrollmentId}.");
            }

            // userPresence refers to the Enrollment Bootstrapping key.
            return await this.GetEnrollmentBootstrappingDeviceKeyAccessToken(enrollment.AuthenticatorEnrollmentId, enrollment.UserId, orgUrl, orgUrl.GetKeyRequesterName(enrollment.ExternalUrl), correlationId, credentialId).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task<IDeviceCredentialIdentifier> GetDeviceCredential(IDeviceEnrollment enrollment, VerificationCredentialType credentialType, bool fallbackToSilent)
        {
            // Method ids are walked in stored order. The first SignedNonce method that yields a
            // key wins; methods missing from storage or of another type are skipped.
            enrollment.EnsureNotNull(nameof(enrollment));
            IDeviceCredentialIdentifier credentialId = null;
            foreach (var methodEnrollmentId in enrollment.MethodEnrollmentIds)
            {
                var method = await this.StorageManager.TryGetDataAsync<AuthenticatorVerificationMethod>(methodEnrollmentId).ConfigureAwait(false);

                if (method != null && method.Type == AuthenticationMethodType.SignedNonce)
                {
                    // Each failed TryGetValue resets credentialId to null, so a method with no
                    // match never leaves a stale value behind. Example: a UserPresence request
                    // with fallback on a method holding only ProofOfPossession fails the first two
                    // clauses, succeeds on the third and breaks. The bio/PIN substitution applies
                    // only to UserPresence requests.
                    if (method.Credentials.TryGetValue(credentialType, out credentialId)
                        || (credentialType == VerificationCredentialType.UserPresence && credentialId == null && method.Credentials.TryGetValue(VerificationCredentialType.UserVerificationBioOrPin, out credentialId))
                        || (fallbackToSilent && method.Credentials.TryGetValue(VerificationCredentialType.ProofOfPossession, out credentialId)))
                    {
                        break;
                    }
                }
            }

            // Null when the enrollment lists no method ids or when no method matched.
            return credentialId;
        }

        /// <inheritdoc />
        public async Task<IDeviceToken> GenerateDeviceKeyAttestation(string deviceId, IOrganizationInformation organizationInformation, string externalUrl, string correlationId)
        {
            // An empty device id is rejected before any organization data is read.
            if (string.IsNullOrEmpty(deviceId))
            {
                throw new OktaException($"Insufficient device id to create device key attestation {deviceId}.");
            }

            // The organization must carry both a device key and a client instance id, because they
            // become the signing key and the token issuer below.
            if (organizationInformation == null || organizationInformation.DeviceKey == null || string.IsNullOrEmpty(organizationInformation.ClientInstanceId))
            {
                throw new OktaException($"Insufficient organization information to create device key attestation {organizationInformation?.Id}  {organizationInformation?.ClientInstanceId} .");
            }

            // Here the issuer is the client instance id, the subject the device id and the
            // audience the organization's internal URL. The token is signed with the
            // organization's device key rather than a method credential.
            return await this.GetDeviceKeyAccessToken(organizationInformation.ClientInstanceId, deviceId, organizationInformation.InternalUrl, organizationInformation.GetKeyRequesterName(externalUrl), correlationId, organizationInformation.DeviceKey).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns an RS256-signed management hint token for one candidate certificate, or null.
        /// The null result is rejected by the acceptance predicate in CreateManagementAssertion.
        /// </summary>
        private string SignManagementAttestationWithSigner(X509Certificate2 signingCertificate, IBindingEvent bindingEvent)
        {
            try
            {
                // Only certificates whose private key is reachable without any prompt are used; any
                // other certificate yields null so the next candidate can be tried.
                if (!this.CertificateFetcher.CanAccessPrivateKey(signingCertificate, requireSilent: true))
                {
                    OktaAuthenticator.Logger.WriteInfoEx($"Skipping certificate {signingCertificate.Thumbprint} because the private key cannot be accessed.");
                    return null;
                }

                var header = new JsonWebTokenHeader(signingCertificate, "RS256", "JWT");

                // The payload ties the assertion to the method enrollment id, the certificate's
                // RFC-formatted subject, the organization URL and the challenge nonce. Both
                // background-check fields are left null.
                var payload = new ManagementHintTokenPayload(
                    bindingEvent.MethodEnrollmentId,
                    signingCertificate.GetRfcCompliantX500DistinguishedSubjectName(),
                    bindingEvent.OrgUrl,
                    bindingEvent.Nonce,
                    backgroundCheckResult: null,
                    backgroundCheckValidUntil: null);

                var jswToken = new JsonWebToken<ManagementHintTokenPayload>(header, payload);

                // The certificate's own private key signs the token whose header was built from
                // that same certificate.
                var result = jswToken.EncodeAndSign(new CertificateSigningCredential(signingCertificate));
                OktaAuthenticator.Logger.WriteInfoEx($"Signing management assertion with {signingCertificate.Thumbprint}");
                return result;
            }
            catch (Exception e) when (!e.IsCritical())
            {
                // Non-critical failures are logged and turned into null, so one broken certificate
                // does not stop the others from being tried. Critical exceptions are not caught.
                OktaAuthenticator.Logger.WriteWarningEx($"Failed to sign management assertion with {signingCertificate.Thumbprint}: {e.Message}");
            }

            return null;
        }

        /// <summary>
        /// When the event names a method, only that method is considered. Otherwise every stored
        /// method of the enrollment is loaded and the first SignedNonce one is chosen.
        /// </summary>
        private async Task<IAuthenticatorVerificationMethod> GetMethodForEnrollment(IBindingEvent bindingEvent, IDeviceEnrollment enrollment)
        {
            if (bindingEvent.SpecificMethodRequested)
            {
                // Ensure that we found the device that the server asked for
                if (!enrollment.MethodEnrollmentIds.Contains(bindingEvent.MethodEnrollmentId))
                {
                    // This guards against an enrollment that does not list the method id the
                    // server asked for.
                    OktaAuthenticator.Logger.WriteErrorEx($"Selected enrollment {enrollment.AuthenticatorEnrollmentId} does not match {bindingEvent.MethodEnrollmentId} requested by server.");
                    return null;
                }

                // The requested method is returned whatever its Type; the SignedNonce filter
                // applies only on the general path below.
                var verifiedMethod = await this.StorageManager.TryGetDataAsync<AuthenticatorVerificationMethod>(bindingEvent.MethodEnrollmentId).ConfigureAwait(false);

                if (verifiedMethod == null)
                {
                    OktaAuthenticator.Logger.WriteWarningEx($"No method with id {bindingEvent.MethodEnrollmentId} found on device.");
                    return null;
                }

                return verifiedMethod;
            }

            var methods = new List<AuthenticatorVerificationMethod>();
            // Ids with no stored method are skipped, so the list keeps the stored order of the
            // methods that exist.
            foreach (var id in enrollment.MethodEnrollmentIds)
            {
                var method = await this.StorageManager.TryGetDataAsync<AuthenticatorVerificationMethod>(id).ConfigureAwait(false);
                if (method != null)
                {
                    methods.Add(method);
                }
            }

            // Only a warning is logged here; FirstOrDefault below then returns null for the empty
            // list.
            if (methods.Count == 0)
            {
                OktaAuthenticator.Logger.WriteWarningEx($"No methods with id(s) {enrollment.MethodEnrollmentIds.ItemsToSingleString()} for enrollment {enrollment.AuthenticatorEnrollmentId} found on device.");
            }

            // Example: if the first loaded method has another type and the second is SignedNonce,
            // the second is returned; with no SignedNonce method the result is null.
            return methods.FirstOrDefault(m => m.Type == AuthenticationMethodType.SignedNonce);
        }

        private async Task<string> GetClientInstanceIdForOrganization(IDeviceEnrollment enrollment)
        {
            // Organization data is stored under the enrollment's organization id; when it is
            // absent, the client instance id is null.
            var org = await this.StorageManager.TryGetDataAsync<OrganizationInformation>(enrollment.OrganizationId).ConfigureAwait(false);
            return org?.ClientInstanceId;
        }

        private async Task<DeviceAttestationPayload> GenerateDeviceAttestation(IBindingEvent bindingEvent)
        {
            var managementAssertion = await this.CreateManagementAssertion(bindingEvent).ConfigureAwait(false);
            // A missing assertion produces a null payload rather than an empty one.
            return managementAssertion != null ? new DeviceAttestationPayload(managementAssertion) : null;
        }

        private async Task<string> CreateManagementAssertion(IBindingEvent bindingEvent)
        {
            // Without configured issuers, the method returns before any telemetry operation is
            // started.
            if (bindingEvent.MDMAttestationIssuers == null || bindingEvent.MDMAttestationIssuers.Count == 0)
            {
                OktaAuthenticator.Logger.WriteDebugEx("Not creating management assertion, no MDM certificates configured.");
                return null;
            }

            using (var operation = OktaAuthenticator.Telemetry.StartTimedOperation(TelemetryOperationKey.IntegrationSignalCollection))
            {
                OktaAuthenticator.Telemetry.AddOperationData(TelemetryDataKey.IntegrationName, "com.okta.managementAttestation");
                // Per the log line below, the timeout is in milliseconds.
                int timeout = this.pluginSignalManagerFactory.Configuration.SignalCollectionTimeout;

                OktaAuthenticator.Logger.WriteDebugEx($"Generating management assertion with {timeout}ms timeout");

                // The first lambda supplies the candidate certificates. The second signs each
                // candidate on a thread-pool task that receives a cancellation token. The third
                // accepts only non-empty signatures, and the timeout bounds the wait.
                var managementAssertion = await Extensions.TaskExtensions.WhenFirstOrDefaultPreserveOrder(
                    () => this.CertificateFetcher.GetSigningCertificateIssuedBy(bindingEvent.MDMAttestationIssuers),
                    (s, c) => Task.Run(() => this.SignManagementAttestationWithSigner(s, bindingEvent), c),
                    s => !string.IsNullOrEmpty(s),
                    timeout).ConfigureAwait(false);

                // A null or empty result, for example from no usable certificate, is recorded as a
                // client error.
                operation?.SetStatus(string.IsNullOrEmpty(managementAssertion) ? TelemetryEventStatus.ClientError : TelemetryEventStatus.Success);

                return managementAssertion;
            }
        }

        private async Task<IDeviceSignals> MergeSignals(IBindingEvent bindingEvent, IDeviceEnrollment enrollment, IDeviceSignals customSignals)
        {
            // Default signals are collected again on each merge, so binding-event validation and
            // the attestation attempt happen here too.
            var defaultSignals = await this.CollectDefaultSignals(bindingEvent, enrollment).ConfigureAwait(false);

            // A null customSignals is allowed and leaves the defaults as they are.
            if (customSignals != null)
            {
                OktaAuthenticator.Logger.WriteInfoEx($"Merging {customSignals.Count()} custom signals");
                foreach (var customSignal in customSignals)
                {
                    defaultSignals.AddSignal(customSignal);
                }
            }

            return defaultSignals;
        }

        private async Task<IDeviceToken> GenerateDeviceContext(IBindingEvent bindingEvent, IDeviceCredentialIdentifier credentialId, VerificationCredentialType credentialType, IDeviceEnrollment enrollment, IDeviceSignals signals, IEnumerable<IPluginSignal> pluginSignals)
        {
            // Maps the credential type to the token type claim. UserPresence becomes
            // "userVerification", while the bio/PIN type has its own value; any other type is
            // logged and throws.
            string tokenTypeClaimValue = string.Empty;
            switch (credentialType)
            {
                case VerificationCredentialType.ProofOfPossession:
                    tokenTypeClaimValue = "proofOfPossession";
                    break;
                case VerificationCredentialType.UserPresence:
                    tokenTypeClaimValue = "userVerification";
                    break;
                case VerificationCredentialType.UserVerificationBioOrPin:
                    tokenTypeClaimValue = "userVerificationBioOrPin";
                    break;
                default:
                    var errorMessage = $"Could not find any credential type {credentialType}";
                    OktaAuthenticator.Logger.WriteErrorEx(errorMessage);
                    throw new OktaException(errorMessage);
            }

            // The method enrollment id comes from the binding event, not from the enrollment. This
            // is why SelectEnrollmentAndGetMethod updates the event first.
            var token =
                new DeviceChallengeToken(
                    enrollment.AuthenticatorEnrollmentId,
                    bindingEvent.MethodEnrollmentId,
                    bindingEvent.OrgUrl,
                    enrollment.UserId,
                    bindingEvent.TransactionId,
                    bindingEvent.Nonce,
                    signals,
                    pluginSignals,
                    bindingEvent.Origin,
                    bindingEvent.UserConsent,
                    bindingEvent.BindingType,
                    bindingEvent.LoopbackCaller,
                    tokenTypeClaimValue);

            // For challenge tokens, the requester is the enrollment's external URL and the
            // correlation id is the transaction id.
            await this.InitializeToken<DeviceChallengeTokenResponsePayload>(token, credentialId, enrollment.ExternalUrl, bindingEvent.TransactionId).ConfigureAwait(false);
            return token;
        }

        private async Task<DeviceKeyAccessToken> GetDeviceKeyAccessToken(string issuer, string subject, string audience, string requester, string correlationId, IDeviceCredentialIdentifier credentialId)
        {
            // The constructor takes issuer, audience, subject, while this method's parameters are
            // ordered issuer, subject, audience; keep the two orders distinct when editing.
            var token = new DeviceKeyAccessToken(issuer, audience, subject);
            await this.InitializeToken<DeviceKeyTokenPayload>(token, credentialId, requester, correlationId).ConfigureAwait(false);
            return token;
        }

        private async Task<EnrollmentBootstrappingDeviceKeyAccessToken> GetEnrollmentBootstrappingDeviceKeyAccessToken(string issuer, string subject, string audience, string requester, string correlationId, IDeviceCredentialIdentifier credentialId)
        {
            // The same argument reordering as in GetDeviceKeyAccessToken applies.
            var token = new EnrollmentBootstrappingDeviceKeyAccessToken(issuer, audience, subject);
            await this.InitializeToken<DeviceKeyTokenPayload>(token, credentialId, requester, correlationId).ConfigureAwait(false);
            return token;
        }

        private async Task InitializeToken<T>(DeviceTokenBase<T> token, IDeviceCredentialIdentifier credentialId, string requester, string correlationId)
            where T : JsonWebTokenPayload
        {
            // credentialId is dereferenced here. Both key-token paths throw on a null credential
            // before reaching this point.
            OktaAuthenticator.Logger.WriteDebugEx($"Generating device token of type {typeof(T).Name} with key {credentialId.Id}");
            // The token is initialized with the credential before the credential manager signs it.
            token.Initialize(credentialId);
            await this.credentialManager.SignDeviceToken(credentialId, token, requester, correlationId).ConfigureAwait(false);
        }

        private void ValidateBindingEvent(IBindingEvent bindingEvent)
        {
            // The null check runs first, so the later lambdas, which dereference bindingEvent, are
            // evaluated only once it has passed.
            this.ValidateBindingEventProperties(() => bindingEvent != null, nameof(bindingEvent));
            this.ValidateBindingEventProperties(() => !string.IsNullOrEmpty(bindingEvent.TransactionId), "TransactionId");
            this.ValidateBindingEventProperties(() => bindingEvent.RequestedSignals != null, "RequestedSignals");
        }

        private void ValidateBindingEventProperties(Func<bool> validator, string property)
        {
            // A failed check throws a binding exception naming the property, such as
            // "TransactionId", with the invalid-property failure reason.
            if (!validator())
            {
                throw new OktaBindingException($"Unexpected value for binding property {property}.", OktaBindingFailureReason.ChallengeRequestInvalidProperty);
            }
        }
    }
}
