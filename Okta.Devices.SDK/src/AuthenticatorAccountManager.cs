/*
 * Enrolls Okta authenticator accounts on this device and manages them afterwards. It creates the
 * device and verification keys, posts the enrollment to the org, adds or removes a user
 * verification key on an existing enrollment, deletes an account from the server and from local
 * storage, and answers queries such as enrollment existence, the org's UV requirement and FastPass
 * status. Enrollments and verification methods are loaded from the storage manager once, into two
 * lazily built lists that every query shares. The store update event keeps those lists in step
 * with later writes and deletes. Server-side changes on an existing enrollment run through
 * TryUseEnrollmentById, which wraps each operation in a telemetry scenario.
 * TryUseEnrollmentByIdWithAuthentication adds a silent key-based token first, and falls back to
 * the credential event handler's authentication callback when that attempt fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Okta.Devices.SDK.Credentials;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Extensions.Error;
using Okta.Devices.SDK.Serialization;
using Okta.Devices.SDK.Telemetry;
using Okta.Devices.SDK.WebClient.Payloads.Enrollment;
using Task = System.Threading.Tasks.Task;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// A class for managing Okta authenticator acounts.
    /// </summary>
    public class AuthenticatorAccountManager : AuthenticatorManagerBase, IAuthenticatorAccountManager
    {
        /// <summary>
        /// Supplies the application name, version and SDK name/version that go into every device
        /// payload built by GenerateDeviceInformationPayload.
        /// </summary>
        private readonly IAppAssemblyInformation appAssemblyInfo;
        /// <summary>
        /// Creates and removes the possession, user verification and device credentials. It returns
        /// an identifier that is persisted, plus the public key that is sent to the server.
        /// </summary>
        private readonly ICredentialManagerAbstraction credentialManagerAbstraction;
        /// <summary>
        /// Used only to ask whether a key behind a stored identifier still exists, and whether
        /// hardware-backed keys are supported.
        /// </summary>
        private readonly ICredentialManager credentialManager;

        /// <summary>
        /// One shared list for the lifetime of this manager. Every query reads it, and
        /// OnStoreUpdated mutates it in place, so callers holding the list see later changes.
        /// </summary>
        private readonly Lazy<Task<List<IDeviceEnrollment>>> enrollmentsInitializer;
        /// <summary>
        /// Same caching pattern as the enrollments list, for the per-method credential maps.
        /// GetDataForUserVerificationUpdate and the local removal path read from it.
        /// </summary>
        private readonly Lazy<Task<List<IAuthenticatorVerificationMethod>>> verificationMethodsInitializer;

        /// <summary>
        /// Makes Dispose idempotent, so the store event is unsubscribed and the base class disposed
        /// at most once.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthenticatorAccountManager"/> class.
        /// </summary>
        public AuthenticatorAccountManager()
        {
            // Dependencies are resolved from the OktaAuthenticator service locator when the object
            // is constructed, so those services must already be registered.
            this.appAssemblyInfo = OktaAuthenticator.GetService<IAppAssemblyInformation>();
            this.credentialManager = OktaAuthenticator.GetService<ICredentialManager>();
            this.credentialManagerAbstraction = OktaAuthenticator.GetService<ICredentialManagerAbstraction>();

            // With ExecutionAndPublication, the loader runs at most once even when several threads
            // ask first. Every caller then receives the same Task and therefore the same List
            // instance. A faulted task is kept and returned as well.
            this.enrollmentsInitializer = new Lazy<Task<List<IDeviceEnrollment>>>(this.LoadStoreEnrollments, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
            this.verificationMethodsInitializer = new Lazy<Task<List<IAuthenticatorVerificationMethod>>>(this.LoadStoreVerificationMethods, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

            // Subscribing here lets later store writes made anywhere through the same storage
            // manager update the cached lists. Dispose removes this handler.
            this.StorageManager.OnStoreDataUpdated += this.OnStoreUpdated;
        }

        /// <summary>
        /// Gets information about enrolled accounts.
        /// </summary>
        /// <returns>Enrolled account information.</returns>
        public Task<List<IDeviceEnrollment>> GetEnrollments()
        {
            // returning the task so the caller can decide when to await
            return this.enrollmentsInitializer.Value;
        }

        /// <summary>
        /// Enrolls an account to perform account management.
        /// </summary>
        /// <param name="token">A device token for the Device Authorization Grant.</param>
        /// <param name="host">Custom Okta Org URI or Org URI.</param>
        /// <param name="signals">A DeviceSignals object containing jailbreak, SSO extension, and credential extension statuses.</param>
        /// <param name="enableUserVerification">Enables the user verification flow for the account or non-account actions.</param>
        /// <param name="correlationId">Credential operation correlation id.</param>
        /// <returns>The enrolled device enrollment.</returns>
        public async Task<IDeviceEnrollment> EnrollAuthenticator(IDeviceToken token, string host, IDeviceSignals signals, bool enableUserVerification = true, string correlationId = null)
        {
            // Only the token and host are checked up front. The remaining arguments are not
            // checked by this method.
            token.EnsureNotNull(nameof(token));
            host.EnsureNotNull(nameof(host));

            // The scenario is disposed when the method exits, on success or on throw. Each failure
            // branch below sets a specific status before rethrowing.
            using var enrollOp = OktaAuthenticator.Telemetry.StartScenario(TelemetryScenarioKey.AccountEnrollment);

            // The returned id replaces a null input, so every credential created during this
            // enrollment carries the same correlation id.
            correlationId = OktaAuthenticator.Telemetry.EnsureCorrelationId(correlationId);

            if (!Uri.TryCreate(host, UriKind.Absolute, out var baseUri))
            {
                var message = host + " is not a valid absolute URI, cannot enroll.";
                OktaAuthenticator.Logger.WriteErrorEx(message);
                enrollOp.SetStatus(TelemetryEventStatus.DeveloperError);
                throw new ArgumentException(message);
            }

            // Returns the stored org record when this org was enrolled before. That record may
            // already hold a DeviceKey and DeviceId, which changes the device payload built below.
            var orgInfo = await this.GetOrganizationInformation(baseUri).ConfigureAwait(false);

            // All later server calls in this method go to the org's internal URL. Keys, however,
            // are scoped to the host the caller entered.
            var oktaUri = new Uri(orgInfo.InternalUrl);

            // The metadata has already been validated to contain a signed_nonce method that
            // supports RS256, otherwise an OktaException was thrown.
            var authenticator = await this.GetMetaData(oktaUri, token).ConfigureAwait(false);

            OktaAuthenticator.Telemetry.AddOrganizationData(orgInfo.Id, oktaUri.DnsSafeHost);
            OktaAuthenticator.Telemetry.AddOperationData(TelemetryDataKey.OrgDomainType, baseUri.Host.Equals(oktaUri.Host, StringComparison.OrdinalIgnoreCase) ? "OrgUrl" : "VanityUrl");

            // When the org lists user verification methods, a bio-or-PIN key is used in place of a
            // user presence key. At most one of the two is ever created.
            var usePinFallback = authenticator.AuthenticatorSettings.UserVerificationMethods != null;

            // The proof-of-possession key is always created. The next two lines give three
            // outcomes: UV disabled creates no UV key, UV enabled without fallback creates a
            // UserPresence key, and UV enabled with fallback creates a UserVerificationBioOrPin
            // key.
            var (possessionKeyId, possessionKey) = await this.credentialManagerAbstraction.CreateCredential(VerificationCredentialType.ProofOfPossession, baseUri.Host, correlationId).ConfigureAwait(false);
            var (verificationKeyId, verificationKey) = enableUserVerification && !usePinFallback ? await this.credentialManagerAbstraction.CreateCredential(VerificationCredentialType.UserPresence, baseUri.Host, correlationId).ConfigureAwait(false) : (null, null);
            var (uvBioOrPinKeyId, uvBioOrPinKey) = enableUserVerification && usePinFallback ? await this.credentialManagerAbstraction.CreateCredential(VerificationCredentialType.UserVerificationBioOrPin, baseUri.Host, correlationId).ConfigureAwait(false) : (null, null);

            // The device part is either an update payload signed by the existing device key, or a
            // fresh device key; GenerateDeviceInformationPayload chooses between them.
            var enrollRequest = new OktaAuthenticatorEnrollmentPostRequestMessage
            {
                AuthenticatorID = authenticator.Id,
                Key = "okta_verify",
                Device = await this.GenerateDeviceInformationPayload(orgInfo, baseUri.Host, correlationId).ConfigureAwait(false),
                AuthenticatorMethods = this.GenerateMethodsInformationPayload(possessionKey, verificationKey, uvBioOrPinKey),
            };

            // Every catch branch either assigns this through the retry or rethrows, so it is
            // non-null after the try block.
            OktaAuthenticatorEnrollmentResponseMessage enrollResponse = null;

            try
            {
                enrollResponse = await this.PostDeviceEnrollment(oktaUri, token, enrollRequest).ConfigureAwait(false);
            }
            catch (OktaWebException ex)
            {
                // The server error code in the exception decides whether the enrollment is retried
                // once or the failure is rethrown with a telemetry status.
                var serverError = ex.GetServerError();
                switch (serverError)
                {
                    // Retries exactly once. Clearing DeviceId sends
                    // GenerateDeviceInformationPayload down its new-key branch, which removes the
                    // old device key and registers the device again. An exception from this retry
                    // is not caught here.
                    case OktaServerError.DeviceDeleted:
                        {
                            OktaAuthenticator.Logger.WriteInfoEx($"Failed to enroll a deleted device : {ex.Message}. Retry enrollment");

                            // NOTE when a device is deleted from server and then the clientdevice key will be wiped out.
                            // so the sdk will register device again as it is enrolling a new account
                            orgInfo.DeviceId = null;
                            // The same request object is reused; only its Device part is replaced,
                            // and the possession and UV keys created above are kept.
                            enrollRequest.Device = await this.GenerateDeviceInformationPayload(orgInfo, baseUri.Host, correlationId).ConfigureAwait(false);
                            enrollResponse = await this.PostDeviceEnrollment(oktaUri, token, enrollRequest).ConfigureAwait(false);
                        }

                        break;
                    // A deactivated device is reported as Disallowed and the original exception is
                    // rethrown unchanged.
                    case OktaServerError.DeviceDeactivated:
                        OktaAuthenticator.Logger.WriteWarningEx($"Failed to enroll a deactivated device : {ex.Message}");
                        enrollOp.SetStatus(TelemetryEventStatus.Disallowed);
                        throw;

                    // Reported as OktaUVRequired so telemetry can tell this case apart from other
                    // server errors.
                    case OktaServerError.UserVerificationRequired:
                        OktaAuthenticator.Logger.WriteWarningEx($"Failed to enroll, user verification required. : {ex.Message}");
                        enrollOp.SetStatus(TelemetryEventStatus.OktaUVRequired);
                        throw;

                    // Any other server error is logged and counted as an OktaServerError before
                    // being rethrown.
                    default:
                        OktaAuthenticator.Logger.WriteErrorEx($"Failed to enroll device : {ex.Message}");
                        enrollOp.SetStatus(TelemetryEventStatus.OktaServerError);
                        throw;
                }
            }

            // These ids are known only once the server has answered, so they are added after a
            // successful post.
            OktaAuthenticator.Telemetry.AddScenarioData(
             (TelemetryDataKey.OktaDeviceId, enrollResponse.Device.Id),
             (TelemetryDataKey.OktaAuthenticatorId, enrollResponse.AuthenticatorEnrollmentId),
             (TelemetryDataKey.OktaUserId, enrollResponse.User.Id));

            // Writing these back into orgInfo means the next enrollment into this org sends an
            // update payload with a device key attestation, not a new device key.
            orgInfo.ClientInstanceId = enrollResponse.Device.ClientInstanceId;
            orgInfo.DeviceId = enrollResponse.Device.Id;

            // The external URL stored on the enrollment is the address the caller entered, not the
            // org's internal URL. Key identifiers that were not created are passed as null.
            var deviceEnrollment = await this.CreateAndPersistDeviceEnrollment(enrollResponse, orgInfo, baseUri.ToString(), possessionKeyId, verificationKeyId, uvBioOrPinKeyId, authenticator).ConfigureAwait(false);

            // Success is recorded only after the enrollment, the org record and the methods have
            // been written to storage.
            enrollOp.SetStatus(TelemetryEventStatus.Success);

            return deviceEnrollment;
        }

        /// <summary>
        /// Adds a user verification key to an existing enrollment that was not created with user verification enabled.
        /// </summary>
        /// <param name="enrollmentId">The id of enrollment to enable user verification for.</param>
        /// <param name="token">A device token containing an access token from Okta.</param>
        /// <param name="correlationId">Credential operation correlation id.</param>
        /// <returns>An operation result based on Okta server side authentication.</returns>
        public async Task<AuthenticatorOperationResult> EnrollAuthenticatorUserVerification(string enrollmentId, IDeviceToken token, string correlationId = null)
        {
            // The enrollment id is validated inside TryUseEnrollmentById. The caller-supplied
            // token is used directly, which is why the update type is recorded as Server_OIDC.
            token.EnsureNotNull(nameof(token));

            // There is no continuation step. The status from AddAuthenticatorUserVerification is
            // mapped to Success, Cancelled or Failed.
            return await this.TryUseEnrollmentById(
                enrollmentId,
                async e => await this.AddAuthenticatorUserVerification(e, token, correlationId).ConfigureAwait(false),
                TelemetryScenarioKey.FactorEnrollment,
                correlationId,
                new[] { (TelemetryDataKey.EnrollmentUpdateType, (object)"Server_OIDC") }).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes a user verification key from an existing enrollment.
        /// NOTE: The user must have established session via the token endpoint.
        /// </summary>
        /// <param name="enrollmentId">The id of enrollment to remove user verification from.</param>
        /// <param name="correlationId">Credential operation correlation id.</param>
        /// <returns>An operation result based on Okta server side authentication.</returns>
        public async Task<AuthenticatorOperationResult> RemoveAuthenticatorUserVerification(string enrollmentId, string correlationId = null)
        {
            // No token is taken from the caller. The wrapper first tries a silent
            // key-authentication token and, if that fails, asks the credential event handler to
            // authenticate.
            return await this.TryUseEnrollmentByIdWithAuthentication(
                enrollmentId,
                async (e, t) => await this.RemoveAuthenticatorUserVerification(e, t, correlationId).ConfigureAwait(false),
                null,
                correlationId,
                TelemetryScenarioKey.FactorRemoval).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the enrollment information for a specific enrollment id.
        /// </summary>
        /// <param name="enrollmentId">The enrollment id of the account. This value is retrieved from the EnrollmentID property in the parsed enroll request.</param>
        public async Task<IDeviceEnrollment> GetEnrollment(string enrollmentId)
        {
            // A null or empty id returns null instead of throwing, unlike most other lookups in
            // this class.
            if (string.IsNullOrEmpty(enrollmentId))
            {
                return null;
            }

            var enrollments = await this.GetEnrollments().ConfigureAwait(false);
            // Matching is case-insensitive. SingleOrDefault throws if two cached enrollments share
            // the id, ignoring case.
            return enrollments.SingleOrDefault(e => enrollmentId.Equals(e.AuthenticatorEnrollmentId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns true if the device is enrolled.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> IsEnrolled()
        {
            // The first call of any query triggers the one-time load from storage.
            var enrollments = await this.GetEnrollments().ConfigureAwait(false);
            return enrollments.Any();
        }

        /// <summary>
        /// Returns true if the device is enrolled to the organization.
        /// </summary>
        /// <param name="organizationId">The Okta organization ID.</param>
        /// <returns></returns>
        public async Task<bool> IsEnrolled(string organizationId)
        {
            // A null or empty org id returns false without loading enrollments.
            if (string.IsNullOrEmpty(organizationId))
            {
                return false;
            }

            var enrollments = await this.GetEnrollments().ConfigureAwait(false);
            // The org id is matched case-insensitively against each cached enrollment.
            return enrollments.Any(e => organizationId.Equals(e.OrganizationId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Removes this Okta Authenticator from the device, both locally and from the server.
        /// </summary>
        /// <param name="enrollmentId"> The id of enrollment to remove.</param>
        /// <param name="correlationId">Credential operation correlation id.</param>
        /// <returns>An enum value indicating an enum value indicating the consequence of the calls.</returns>
        public async Task<AuthenticatorOperationResult> RemoveAuthenticator(string enrollmentId, string correlationId = null)
        {
            // An empty id throws here, before any telemetry scenario is started.
            enrollmentId.EnsureNotNullOrEmpty(nameof(enrollmentId));

            // The server delete runs first. Local removal is the continuation and runs only when
            // the server step reports Success, which includes the case where the server returns
            // 404.
            return await this.TryUseEnrollmentByIdWithAuthentication(
                enrollmentId,
                async (e, t) => await this.RemoveAuthenticatorFromServer(e, t).ConfigureAwait(false),
                async e => await this.RemoveEnrollmentLocally(e).ConfigureAwait(false),
                correlationId,
                TelemetryScenarioKey.AccountRemoval).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes Okta Authenticator from the device, locally.
        /// NOTE: This method will remove local enrollment information but the enrollse may remain as active throught the self service portal.
        ///       This can cause issues. e.g, re-enrollment will trigger an error.
        /// </summary>
        /// <param name="enrollmentId"> The id of enrollment to remove.</param>
        /// <returns>An operation result based on Okta server side authentication.</returns>
        public async Task<AuthenticatorOperationResult> RemoveAuthenticatorLocally(string enrollmentId)
        {
            OktaAuthenticator.Telemetry.AddOperationData();

            // Only local storage and keys are touched. No token is needed and no server call is
            // made.
            return await this.TryUseEnrollmentById(
                enrollmentId,
                async e => await this.RemoveEnrollmentLocally(e).ConfigureAwait(false),
                TelemetryScenarioKey.AccountRemoval,
                null,
                new[] { (TelemetryDataKey.EnrollmentUpdateType, (object)"Client_Only") })
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Returns UV requirement for the org.
        /// </summary>
        /// <param name="token">Device token.</param>
        /// <param name="orgUrl">URL for the org.</param>
        /// <returns>User verification requirement.</returns>
        public async Task<UvRequirementType> GetUvRequirement(IDeviceToken token, string orgUrl)
        {
            // Both arguments are required; the org URL must also parse as an absolute URI in
            // GetUvRequirementInternal.
            token.EnsureNotNull(nameof(token));
            orgUrl.EnsureNotNull(nameof(orgUrl));

            return await this.GetUvRequirementInternal(token, orgUrl).ConfigureAwait(false);
        }

        /// <summary>
        /// Retrieves UV requirement for org associated with enrollment ID.
        /// </summary>
        /// <param name="enrollmentId">AuthenticatorEnrollmentId.</param>
        /// <param name="correlationId">Correlation ID will be used for logging and embeded in the keystore object.</param>
        /// <returns>UvRequirement type.</returns>
        public async Task<UvRequirementType> GetUvRequirement(string enrollmentId, string correlationId = null)
        {
            // Validates the id before a correlation id is created and the enrollment is looked up.
            enrollmentId.EnsureNotNullOrEmpty(enrollmentId);
            correlationId = OktaAuthenticator.Telemetry.EnsureCorrelationId(correlationId);

            // An unknown enrollment yields None rather than an exception.
            var enrollment = await this.TryGetLocalAuthenticator(enrollmentId).ConfigureAwait(false);
            if (enrollment == null)
            {
                return UvRequirementType.None;
            }

            // GetDataAsync is used here, not TryGetDataAsync, because the org record was written
            // together with the enrollment.
            var organizationInformation = await this.StorageManager.GetDataAsync<OrganizationInformation>(enrollment.OrganizationId).ConfigureAwait(false);

            // always generate fresh tokens as the token could be cached from the previous session
            var token = await this.DeviceContextManager.GenerateKeyAuthenticationToken(enrollment, organizationInformation.InternalUrl, correlationId, true).ConfigureAwait(false);

            // The org's internal URL serves both for building the URI and as the metadata
            // endpoint.
            return await this.GetUvRequirementInternal(token, organizationInformation.InternalUrl).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets FastPass status for the organization the specific enrollment belongs to.
        /// </summary>
        /// <param name="enrollmentId">The Authenticator Enollment Id.</param>
        /// <returns>A flag that indicates whether FastPass is enabled for the organization of the specific enrollment.</returns>
        public async Task<bool> IsFastPassEnabledForOrg(string enrollmentId)
        {
            // Validates the id before the enrollment is looked up.
            enrollmentId.EnsureNotNullOrEmpty(enrollmentId);

            // An unknown enrollment yields false.
            var enrollment = await this.TryGetLocalAuthenticator(enrollmentId).ConfigureAwait(false);
            if (enrollment == null)
            {
                return false;
            }

            var organizationInformation = await this.StorageManager.GetDataAsync<OrganizationInformation>(enrollment.OrganizationId).ConfigureAwait(false);
            // No correlation id is passed for this token.
            var token = await this.DeviceContextManager.GenerateKeyAuthenticationToken(enrollment, organizationInformation.InternalUrl, null, true).ConfigureAwait(false);
            var orgUrl = new Uri(organizationInformation.InternalUrl);

            // Fetching metadata also validates it, so a response without a usable signed_nonce
            // method throws instead of returning false.
            var orgAuthenticator = await this.GetMetaData(orgUrl, token).ConfigureAwait(false);

            // The type comparison here is exact. SingleOrDefault throws if two methods share that
            // type. A missing method leaves the status null, which gives false.
            var serverAuthenticator = orgAuthenticator.AuthenticatorMethods.SingleOrDefault(m => m.Type == "signed_nonce");
            // The status is compared case-insensitively, so "active" and "ACTIVE" both give true.
            return string.Equals(serverAuthenticator?.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets enrollment bootstrapping payload for the specific enrollment.
        /// </summary>
        /// <param name="enrollmentId">The Authenticator Enollment Id.</param>
        /// <param name="correlationId">Correlation id.</param>
        /// <returns>An enrollment bootstrapping payload.</returns>
        public async Task<EnrollmentBootstrappingPayload> GetEnrollmentBootstrappingPayload(string enrollmentId, string correlationId = null)
        {
            // Validates the id before a correlation id is created and the enrollment is looked up.
            enrollmentId.EnsureNotNullOrEmpty(enrollmentId);
            correlationId = OktaAuthenticator.Telemetry.EnsureCorrelationId(correlationId);

            // Unlike the other enrollment-id queries, an unknown enrollment throws here instead of
            // returning a default.
            var enrollment = await this.TryGetLocalAuthenticator(enrollmentId).ConfigureAwait(false);
            if (enrollment == null)
            {
                throw new OktaException("Failed to get enrollment.");
            }

            var organizationInformation = await this.StorageManager.GetDataAsync<OrganizationInformation>(enrollment.OrganizationId).ConfigureAwait(false);

            // A dedicated bootstrapping token is generated for the enrollment rather than the
            // ordinary key authentication token.
            var token = await this.DeviceContextManager.GenerateEnrollmentBootstrappingKeyAuthenticationToken(enrollment, organizationInformation.InternalUrl, correlationId).ConfigureAwait(false);

            // The payload comes from the org's internal URL using that bootstrapping token.
            return await this.WebClient.GetEnrollmentBootstrappingPayload(new Uri(organizationInformation.InternalUrl), token).ConfigureAwait(false);
        }

        /// <summary>
        /// Determines whether the specified enrollment has a valid user verification key.
        /// </summary>
        /// <param name="enrollmentId">Enrollment ID whose user verification key to verify.</param>
        /// <returns>A <see cref="bool"/> that is true when account has valid user verification key, otherwise false.</returns>
        public async Task<bool> HasValidUserVerificationKey(string enrollmentId)
        {
            enrollmentId.EnsureNotNullOrEmpty(enrollmentId);
            // An unknown enrollment gives false.
            var enrollment = await this.TryGetLocalAuthenticator(enrollmentId).ConfigureAwait(false);
            if (enrollment == null)
            {
                return false;
            }

            // Only the UserPresence credential is looked up, so an enrollment holding only a
            // bio-or-PIN key returns false.
            var keyId = await this.DeviceContextManager.GetDeviceCredential(enrollment, VerificationCredentialType.UserPresence, false).ConfigureAwait(false);
            // Both conditions are needed: an identifier must be recorded and its key must still
            // exist in the credential manager.
            return keyId != null && this.credentialManager.KeyExists(keyId);
        }

        /// <summary>
        /// Cleans up resources and helps break reference cycles.
        /// </summary>
        /// <param name="disposing">Whether the object is currently being disposed through a direct call to the <see cref="IDisposable.Dispose"/> method (true) or from the finalizer (false).</param>
        protected override void Dispose(bool disposing)
        {
            // A second Dispose call returns immediately.
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                // Unsubscribing only on explicit disposal stops the storage manager from keeping
                // this object reachable through its event.
                this.StorageManager.OnStoreDataUpdated -= this.OnStoreUpdated;
            }

            // The base class is disposed first, and the flag is set only afterwards.
            base.Dispose(disposing);
            this.disposed = true;
        }

        /// <summary>
        /// Returns the shared cached list of verification methods, loading it on first use exactly
        /// as GetEnrollments does.
        /// </summary>
        internal Task<List<IAuthenticatorVerificationMethod>> GetVerificationMethodsAsync()
        {
            // returning the task so the caller can decide when to await
            return this.verificationMethodsInitializer.Value;
        }

        internal async Task<DeviceEnrollment> CreateAndPersistDeviceEnrollment(OktaAuthenticatorEnrollmentResponseMessage enrollResponse, OrganizationInformation orgInfo, string externalUrl, IDeviceCredentialIdentifier possessionKey, IDeviceCredentialIdentifier verificationKey, IDeviceCredentialIdentifier uvBioOrPinKey, OktaAuthenticatorPayload authenticator)
        {
            // Each link is the "self" entry of its links map. A missing entry stores null on the
            // enrollment rather than failing.
            var authenticatorUri = authenticator.Links.TryGetValue("self", out var authenticatorLink) ? authenticatorLink.Link : null;
            var deviceUri = enrollResponse.Device.Links.TryGetValue("self", out var deviceLink) ? deviceLink.Link : null;
            var enrollmentUri = enrollResponse.Links.TryGetValue("self", out var enrollmentLink) ? enrollmentLink.Link : null;

            // Create and save a new device enrollment
            var deviceEnrollment = new DeviceEnrollment(
                enrollResponse.AuthenticatorEnrollmentId,
                enrollResponse.AuthenticatorID,
                enrollResponse.User.Id,
                orgInfo.Id,
                externalUrl,
                enrollResponse.Device.Id,
                authenticatorUri,
                deviceUri,
                enrollmentUri,
                enrollResponse.AuthenticatorMethods.Select(au => au.Id));

            // The enrollment is keyed by its enrollment id and the org by its org id. Each write
            // raises OnStoreDataUpdated, which adds the new enrollment to the cached list.
            await this.StorageManager.PutDataAsync(deviceEnrollment.AuthenticatorEnrollmentId, deviceEnrollment).ConfigureAwait(false);
            // This overwrites any earlier record for the org, storing the updated device key,
            // device id and client instance id.
            await this.StorageManager.PutDataAsync(orgInfo.Id, orgInfo).ConfigureAwait(false);
            // The method records are written after the enrollment, keyed by the method ids the
            // server returned.
            await this.UpdateAndPersistAuthenticatorMethods(enrollResponse.AuthenticatorMethods, possessionKey, verificationKey, uvBioOrPinKey).ConfigureAwait(false);

            return deviceEnrollment;
        }

        /// <summary>
        /// Returns Success only when every method was saved. A method whose type is not
        /// signed_nonce leaves its result false, which makes the overall status ClientError. An
        /// empty array yields Success.
        /// </summary>
        internal async Task<TelemetryEventStatus> UpdateAndPersistAuthenticatorMethods(OktaAuthenticatorMethod[] authenticatorMethods, IDeviceCredentialIdentifier possessionKey, IDeviceCredentialIdentifier verificationKey, IDeviceCredentialIdentifier uvBioOrPinKey)
        {
            var result = true;

            foreach (var method in authenticatorMethods)
            {
                // Defaults to false, so an unrecognised method type counts as a failure without
                // any write being attempted.
                var methodResult = false;

                // NOTE if more methods are added re-evaluate if the sdk saves all given methods regardless of the input key value
                if (method.Type == "signed_nonce")
                {
                    // Null identifiers are left out of the saved map. An enrollment without UV,
                    // for example, stores only its ProofOfPossession key.
                    methodResult = await this.SaveVerificationMethod(
                        method.Id,
                        AuthenticationMethodType.SignedNonce,
                        (VerificationCredentialType.ProofOfPossession, possessionKey),
                        (VerificationCredentialType.UserPresence, verificationKey),
                        (VerificationCredentialType.UserVerificationBioOrPin, uvBioOrPinKey)).ConfigureAwait(false);
                }

                // Uses and-assignment, so a single false result keeps the overall outcome false
                // for the rest of the loop.
                result &= methodResult;
            }

            return result ? TelemetryEventStatus.Success : TelemetryEventStatus.ClientError;
        }

        internal async Task<OktaAuthenticatorDevice> GenerateDeviceInformationPayload(OrganizationInformation orgInfo, string requester, string correlationId)
        {
            // When both the device key and the device id are known, the device is described by an
            // attestation signed with the existing key.
            if (orgInfo.DeviceKey != null && orgInfo.DeviceId != null)
            {
                return await this.GenerateUpdateDeviceInformationPayload(orgInfo.DeviceId, orgInfo, requester, correlationId).ConfigureAwait(false);
            }

            // NOTE send out both, orgInfo.DeviceId should be null and device key should not be null
            if (orgInfo.DeviceKey != null && !this.credentialManagerAbstraction.RemoveCredential(orgInfo.DeviceKey))
            {
                OktaAuthenticator.Logger.WriteWarningEx("Failed to remove old device key");
            }

            // The device key is scoped to the requester host. orgInfo is changed in place and
            // reaches storage only when the enrollment succeeds.
            var (deviceKeyId, publicDeviceKey) = await this.credentialManagerAbstraction.CreateCredential(VerificationCredentialType.Device, requester, correlationId).ConfigureAwait(false);
            orgInfo.DeviceKey = deviceKeyId;
            var device = this.GenerateDeviceInformationPayload();
            // The public key is sent with no device id, so the server registers this as a new
            // device.
            device.ClientInstanceKey = EllipticCurveOrRsaKey.FromGenericKey(publicDeviceKey);
            return device;
        }

        protected async Task<OrganizationInformation> GetOrganizationInformation(Uri baseUri)
        {
            // The org must resolve to a non-blank id, because that id is the storage key for the
            // org record.
            var oktaOrg = await this.WebClient.GetOktaOrganization(baseUri).ConfigureAwait(false);
            if (oktaOrg == null || string.IsNullOrWhiteSpace(oktaOrg.Id))
            {
                throw new OktaException("Failed to get Okta Organization");
            }

            // A stored record is returned as it is, including its internal URL, logo and keys from
            // the earlier enrollment; nothing is refreshed.
            var orgInfo = await this.StorageManager.TryGetDataAsync<OrganizationInformation>(oktaOrg.Id).ConfigureAwait(false);

            // If this object already exists in storage return, no need to get again.
            if (orgInfo != null)
            {
                return orgInfo;
            }

            //// get org url, id and keys and parse
            var orgImage = await this.WebClient.GetOrganizationLogo(baseUri).ConfigureAwait(false);
            var keys = await this.WebClient.GetOrgKeys(baseUri).ConfigureAwait(false);

            baseUri.EnsureNotNull(nameof(baseUri));
            orgInfo = new OrganizationInformation
            {
                //// use domain key if exists otherwise base url of enrollment
                Id = oktaOrg.Id,
                InternalUrl = oktaOrg.Domain ?? baseUri.ToString(),
                OrgKeys = keys.Keys,
                Logo = orgImage,
            };

            // The new record is not stored here. CreateAndPersistDeviceEnrollment writes it after
            // the enrollment succeeds.
            this.CheckResponsePropertyNotNull(orgInfo, nameof(OrganizationInformation), nameof(this.GetOrganizationInformation));
            CheckResponsePropertyNotEmptyString(orgInfo.Id, "orgInfo.Id", nameof(this.GetOrganizationInformation));

            return orgInfo;
        }

        /// <summary>
        /// Maps Success to Success and UserCancelled to Cancelled. Every other status, such as
        /// ClientError, OktaServerError or Unknown, becomes Failed.
        /// </summary>
        private static AuthenticatorOperationResult GetAuthenticatorOperationResult(TelemetryEventStatus status)
        {
            switch (status)
            {
                case TelemetryEventStatus.Success:
                    return AuthenticatorOperationResult.Success;

                // NOTE currently there is no enum value for disallowed so this case should be falling to default section
                case TelemetryEventStatus.UserCancelled:
                    return AuthenticatorOperationResult.Cancelled;

                default:
                    return AuthenticatorOperationResult.Failed;
            }
        }

        /// <summary>
        /// The handler awaits both lazy loads before applying the change, so a delta is never
        /// applied to a list that has not been loaded yet. If an event arrives before the first
        /// load, the load already reflects storage, and the delta then finds its item in place.
        /// </summary>
        private async void OnStoreUpdated(StoreChangeType changeType, System.Collections.IList items)
        {
            // Awaiting these also starts the lazy load when an event is the first thing to touch
            // the caches.
            var enrollments = await this.GetEnrollments().ConfigureAwait(false);
            var methods = await this.GetVerificationMethodsAsync().ConfigureAwait(false);

            // OfType picks only enrollment items out of the event payload. Other stored types,
            // such as org records, are ignored by both calls. Matching uses exact equality of the
            // enrollment id.
            this.UpdateStoreList(
                enrollments,
                changeType,
                items.OfType<IDeviceEnrollment>(),
                enrollment => enrollments.FindIndex(e => e.AuthenticatorEnrollmentId == enrollment.AuthenticatorEnrollmentId));

            // Verification methods are matched by their Id with exact string equality.
            this.UpdateStoreList(
                methods,
                changeType,
                items.OfType<IAuthenticatorVerificationMethod>(),
                method => methods.FindIndex(m => m.Id == method.Id));
        }

        /// <summary>
        /// Deleted removes the entry the index finder finds for each item (the event carries a
        /// fresh copy read from storage, not the cached instance). Created and Updated replace the
        /// entry at the index found, or append the item when no matching entry exists.
        /// </summary>
        private void UpdateStoreList<T>(List<T> list, StoreChangeType changeType, IEnumerable<T> updatedItems, Func<T, int> indexFinder)
        {
            switch (changeType)
            {
                case StoreChangeType.Deleted:
                    foreach (var item in updatedItems)
                    {
                        // The index is looked up again for each item, so earlier removals in the
                        // same event do not shift later lookups.
                        var index = indexFinder(item);
                        if (index > -1)
                        {
                            list.RemoveAt(index);
                        }
                    }

                    break;

                case StoreChangeType.Created:
                case StoreChangeType.Updated:
                    foreach (var item in updatedItems)
                    {
                        var index = indexFinder(item);
                        // The upper bound check keeps the indexer in range. An index outside the
                        // list falls through to Add.
                        if (index > -1 && index < list.Count)
                        {
                            list[index] = item;
                        }
                        else
                        {
                            list.Add(item);
                        }
                    }

                    break;

                default:
                    // Any other change type is logged and leaves both lists untouched.
                    OktaAuthenticator.Logger.WriteWarningEx($"Received an unsupported event: {changeType}");
                    break;
            }
        }

        private async Task<List<IDeviceEnrollment>> LoadStoreEnrollments()
        {
            // ToList copies the stored items into a new mutable list that the lazy cache owns;
            // later changes arrive only through OnStoreUpdated.
            var enrollments = await this.StorageManager.GetAllAsync<DeviceEnrollment>().ConfigureAwait(false);
            return enrollments.ToList<IDeviceEnrollment>();
        }

        private async Task<List<IAuthenticatorVerificationMethod>> LoadStoreVerificationMethods()
        {
            // Loads every stored verification method once; the result becomes the shared cached
            // list.
            var verificationMethods = await this.StorageManager.GetAllAsync<AuthenticatorVerificationMethod>().ConfigureAwait(false);
            return verificationMethods.ToList<IAuthenticatorVerificationMethod>();
        }

        private async Task<UvRequirementType> GetUvRequirementInternal(IDeviceToken token, string orgUrl)
        {
            // A URL that is not absolute throws a UriFormatException before any request is made.
            var uriOrgUrl = new Uri(orgUrl);

            var orgAuthenticator = await this.GetMetaData(uriOrgUrl, token).ConfigureAwait(false);
            // Missing settings or a missing requirement both give None.
            return orgAuthenticator.AuthenticatorSettings?.UvRequirement ?? UvRequirementType.None;
        }

        private async Task<OktaAuthenticatorPayload> GetMetaData(Uri baseUri, IDeviceToken token)
        {
            var authenticatorMetadata = await this.WebClient.GetAuthenticatorMetadata(baseUri, token).ConfigureAwait(false);

            // Extra authenticators are not an error; only the first is used and the count is
            // logged.
            if (authenticatorMetadata.Count > 1)
            {
                // NOTE if more than one is expected to be returned in the future then this filtering should be changed to first on Id and type
                OktaAuthenticator.Logger.WriteWarningEx($"Received {authenticatorMetadata.Count} authenticators; only 1 will be processed.");
            }

            // An empty response leaves null here, which the next check turns into an
            // OktaException.
            var authenticator = authenticatorMetadata.FirstOrDefault();
            this.CheckResponsePropertyNotNull(authenticator, nameof(OktaAuthenticator), nameof(this.GetMetaData));
            this.CheckResponsePropertyNotNull(authenticator.AuthenticatorMethods, "metadata.AuthenticatorMethods", nameof(this.GetMetaData));

            // The method type is matched case-insensitively, and the first matching signed_nonce
            // method is validated.
            var cryptoAuthenticator = authenticator.AuthenticatorMethods.FirstOrDefault(p => p.Type.Equals("signed_nonce", StringComparison.OrdinalIgnoreCase));
            this.CheckResponsePropertyNotNull(cryptoAuthenticator, "cryptoAuthenticator", nameof(this.GetMetaData));
            this.CheckResponsePropertyNotNull(cryptoAuthenticator.Settings, "cryptoAuthenticator.Settings", nameof(this.GetMetaData));
            this.CheckResponsePropertyNotNull(cryptoAuthenticator.Settings.Algorithms, "cryptoAuthenticator.Settings.Algorithms", nameof(this.GetMetaData));

            // At least one algorithm must be RS256, ignoring case. A list of only "ES256", for
            // example, throws with the message below.
            this.CheckResponseProperty(
                cryptoAuthenticator.Settings.Algorithms,
                "cryptoAuthenticator.Settings.Algorithms",
                nameof(this.GetMetaData),
                (p) => p.Any(a => "RS256".Equals(a, StringComparison.OrdinalIgnoreCase)),
                "Metadata response did not contain supported key algorithm.");

            return authenticator;
        }

        private async Task<OktaAuthenticatorDevice> GenerateUpdateDeviceInformationPayload(string deviceId, IOrganizationInformation orgInfo, string externalUrl, string correlationId)
        {
            // Starts from the same device snapshot that a new enrollment sends.
            var device = this.GenerateDeviceInformationPayload();

            // The attestation is produced by the device context manager for the given device id
            // and URL, using the org's stored device key.
            var deviceAttestation = await this.DeviceContextManager.GenerateDeviceKeyAttestation(deviceId, orgInfo, externalUrl, correlationId).ConfigureAwait(false);

            device.Id = deviceId;
            device.ClientInstanceId = orgInfo.ClientInstanceId;
            // Only the encoded form of the attestation is sent to the server.
            device.DeviceAttestation = new OktaAuthenticatorDeviceAttestation { DeviceKeyAttestation = deviceAttestation.Encoded };

            return device;
        }

        /// <summary>
        /// Device properties are read again on every call, so each request reports the current
        /// state of the device.
        /// </summary>
        private OktaAuthenticatorDevice GenerateDeviceInformationPayload() => new OktaAuthenticatorDevice
        {
            Platform = DeviceInformation.Platform,
            DisplayName = DeviceInformation.DeviceName,
            Manufacturer = DeviceInformation.Manufacturer,
            Model = DeviceInformation.Model,
            OsVersion = DeviceInformation.OsVersion,
            SerialNumber = DeviceInformation.SerialNumber,
            Sid = DeviceInformation.Sid,
            Udid = DeviceInformation.Udid,
            Meid = DeviceInformation.Meid,
            Imei = DeviceInformation.Imei,
            FullDiskEncryption = DeviceInformation.FullDiskEncryption,
            RootPrivileges = DeviceInformation.RootPrivileges,
            SecureHardwarePresent = this.credentialManager.SupportsHardwareKeys,
            ScreenLockType = DeviceInformation.ScreenLockType,
            DiskEncryptionType = DeviceInformation.DiskEncryptionType,
            TpmPublicKeyHash = DeviceInformation.HardwareKeyHash,
            ClientBundleId = this.appAssemblyInfo.ApplicationName,
            ClientInstanceVersion = this.appAssemblyInfo.ApplicationVersion.ToString(),
            ClientInstanceSDKVersion = $"{this.appAssemblyInfo.DevelopmentKitName} {this.appAssemblyInfo.DevelopmentKitVersion}",
        };

        /// <summary>
        /// Always exactly one signed_nonce method. Null keys are passed as they are, which lets an
        /// update send no possession key and no UV key at all.
        /// </summary>
        private OktaAuthenticatorMethod[] GenerateMethodsInformationPayload(JSonWebKey possessionKey, JSonWebKey verificationKey, JSonWebKey uvBioOrPinKey)
        {
            return new[]
            {
                new OktaAuthenticatorMethod
                {
                    Type = "signed_nonce",
                    Keys = new OktaAuthenticatorKeys(possessionKey, verificationKey, uvBioOrPinKey),
                },
            };
        }

        private async Task<OktaAuthenticatorEnrollmentResponseMessage> PostDeviceEnrollment(Uri baseUri, IDeviceToken token, OktaAuthenticatorEnrollmentPostRequestMessage enrollmentRequest)
        {
            // The response is validated before it is returned, so callers can index into it
            // directly.
            var enrollResponse = await this.WebClient.PostAuthenticatorEnrollment(baseUri, token, enrollmentRequest).ConfigureAwait(false);

            this.ValidateEnrollmentResponse(enrollResponse, "PostAuthenticatorEnrollment");
            return enrollResponse;
        }

        private async Task<OktaAuthenticatorEnrollmentResponseMessage> UpdateDeviceEnrollment(Uri authenticatorUri, IDeviceEnrollment enrollment, IOrganizationInformation orgInfo, string correlationId, JSonWebKey verificationKey, JSonWebKey uvBioOrPinKey, IDeviceToken token)
        {
            // The possession key is never resent on update. Only the new UV key, or none when
            // removing, is placed in the request.
            var enrollmentPutRequest = new OktaAuthenticatorEnrollmentPutRequestMessage
            {
                Device = await this.GenerateUpdateDeviceInformationPayload(enrollment.DeviceId, orgInfo, enrollment.ExternalUrl, correlationId).ConfigureAwait(false),
                AuthenticatorMethods = this.GenerateMethodsInformationPayload(null, verificationKey, uvBioOrPinKey),
            };

            // The PUT goes to the authenticator URI worked out by
            // GetDataForUserVerificationUpdate, not to the org's internal URL.
            var enrollResponse = await this.WebClient.PutAuthenticatorEnrollment(authenticatorUri, token, enrollmentPutRequest).ConfigureAwait(false);

            this.ValidateEnrollmentResponse(enrollResponse, nameof(this.UpdateDeviceEnrollment));

            // Indexing the first method is possible because ValidateEnrollmentResponse already
            // required exactly one method.
            this.CheckResponseProperty(
                enrollResponse.AuthenticatorMethods[0].Id,
                "enrollResponse.AuthenticatorMethods.Id",
                nameof(this.UpdateDeviceEnrollment),
                p =>
                {
                    // Single throws if the enrollment holds zero or several method ids. The
                    // returned id must equal the stored one, ignoring case.
                    return p.Equals(enrollment.MethodEnrollmentIds.Single(), StringComparison.OrdinalIgnoreCase);
                },
                "Enrollment response returned an unexpected method id.");

            return enrollResponse;
        }

        private void ValidateEnrollmentResponse(OktaAuthenticatorEnrollmentResponseMessage enrollResponse, string operation)
        {
            // Each check throws an OktaException with a formatted message on the first missing
            // part, so later checks can dereference safely.
            this.CheckResponsePropertyNotNull(enrollResponse, "EnrollmentResponse", operation);
            CheckResponsePropertyNotEmptyString(enrollResponse.AuthenticatorEnrollmentId, "enrollResponse.AuthenticatorEnrollmentId", operation);
            this.CheckResponsePropertyNotNull(enrollResponse.Device, "enrollResponse.Device", operation);
            CheckResponsePropertyNotEmptyString(enrollResponse.Device.Id, "enrollResponse.Device.Id", operation);
            this.CheckResponsePropertyNotNull(enrollResponse.User, "enrollResponse.User", operation);
            CheckResponsePropertyNotEmptyString(enrollResponse.User.Id, "enrollResponse.User.Id", operation);
            this.CheckResponsePropertyNotNull(enrollResponse.AuthenticatorMethods, "enrollResponse.AuthenticatorMethods", operation);
            // Requires exactly one authenticator method; an empty or larger array is rejected.
            this.CheckResponseProperty(
                enrollResponse.AuthenticatorMethods,
                "enrollResponse.AuthenticatorMethods",
                "PostAuthenticatorEnrollment",
                p => p.Length == 1,
                $"Enrollment response does not contain exactly one authenticator type");
        }

        private async Task<TelemetryEventStatus> AddAuthenticatorUserVerification(IDeviceEnrollment enrollment, IDeviceToken token, string correlationId)
        {
            // Item1 is the authenticator URI, Item2 the org record, Item3 the possession key,
            // Item4 the user presence key and Item5 the bio-or-PIN key.
            var updateInfo = await this.GetDataForUserVerificationUpdate(enrollment).ConfigureAwait(false);

            // NOTE this strategy of using the url from enrollment payload would work against both v1 and v2 - but should v2 be parsed from authenticators url (rather than payload)
            var authenticatorUri = new Uri(updateInfo.Item2.InternalUrl);

            // Metadata is fetched from the org's internal URL with the caller's token, and must
            // pass the same validation as during enrollment.
            var authenticator = await this.GetMetaData(authenticatorUri, token).ConfigureAwait(false);
            // Uses the same rule as enrollment to choose between a bio-or-PIN key and a user
            // presence key.
            var usePinFallback = authenticator.AuthenticatorSettings.UserVerificationMethods != null;

            IDeviceCredentialIdentifier uvBioOrPinKeyId = null;
            JSonWebKey uvBioOrPinKey = null;
            IDeviceCredentialIdentifier verificationKeyId = null;
            JSonWebKey verificationKey = null;
            if (usePinFallback)
            {
                // An identifier whose key still exists means UV is already set up, so the call
                // throws. An identifier whose key is gone is removed and replaced.
                if (updateInfo.Item5 != null)
                {
                    if (this.credentialManager.KeyExists(updateInfo.Item5))
                    {
                        throw new OktaException($"Verification key already exists for enrollment {enrollment.AuthenticatorEnrollmentId}");
                    }

                    OktaAuthenticator.Logger.WriteInfoEx($"Invalidated Verification key found for enrollment {enrollment.AuthenticatorEnrollmentId}; removing it...");
                    this.credentialManagerAbstraction.RemoveCredential(updateInfo.Item5);
                }

                (uvBioOrPinKeyId, uvBioOrPinKey) = await this.credentialManagerAbstraction.CreateCredential(VerificationCredentialType.UserVerificationBioOrPin, updateInfo.Item2.GetKeyRequesterName(enrollment), correlationId).ConfigureAwait(false);
            }
            else
            {
                // Same rule as the bio-or-PIN branch, applied to the user presence identifier.
                if (updateInfo.Item4 != null)
                {
                    if (this.credentialManager.KeyExists(updateInfo.Item4))
                    {
                        throw new OktaException($"Verification key already exists for enrollment {enrollment.AuthenticatorEnrollmentId}");
                    }

                    OktaAuthenticator.Logger.WriteInfoEx($"Invalidated Verification key found for enrollment {enrollment.AuthenticatorEnrollmentId}; removing it...");
                    this.credentialManagerAbstraction.RemoveCredential(updateInfo.Item4);
                }

                (verificationKeyId, verificationKey) = await this.credentialManagerAbstraction.CreateCredential(VerificationCredentialType.UserPresence, updateInfo.Item2.GetKeyRequesterName(enrollment), correlationId).ConfigureAwait(false);
            }

            // Only the newly created public key is sent. The other UV key argument stays null.
            var enrollResponse = await this.UpdateDeviceEnrollment(updateInfo.Item1, enrollment, updateInfo.Item2, correlationId, verificationKey, uvBioOrPinKey, token).ConfigureAwait(false);

            // The possession identifier is carried over. Writing the method under the same id
            // replaces the stored credential map with one that holds the new UV identifier.
            return await this.UpdateAndPersistAuthenticatorMethods(enrollResponse.AuthenticatorMethods, updateInfo.Item3, verificationKeyId, uvBioOrPinKeyId).ConfigureAwait(false);
        }

        private async Task<TelemetryEventStatus> RemoveAuthenticatorUserVerification(IDeviceEnrollment enrollment, IDeviceToken token, string correlationId)
        {
            var updateInfo = await this.GetDataForUserVerificationUpdate(enrollment).ConfigureAwait(false);

            // With no UV identifier recorded, there is nothing to remove, so the call throws
            // before contacting the server.
            if (updateInfo.Item4 == null && updateInfo.Item5 == null)
            {
                throw new OktaException($"Verification key doesn't exist for account {enrollment.AuthenticatorEnrollmentId}; no need to update it.");
            }

            // Sending null for both UV keys tells the server the enrollment now holds only the
            // possession key.
            var enrollResponse = await this.UpdateDeviceEnrollment(updateInfo.Item1, enrollment, updateInfo.Item2, correlationId, null, null, token).ConfigureAwait(false);

            // When a user presence identifier is recorded it is chosen; otherwise the bio-or-PIN
            // identifier is used.
            var verificationKeyId = updateInfo.Item4 != null ? updateInfo.Item4 : updateInfo.Item5;

            // The local key is removed only after the server update succeeded. Whether it was
            // found is only logged.
            var wasKeyRemoved = this.credentialManagerAbstraction.RemoveCredential(verificationKeyId);
            OktaAuthenticator.Logger.WriteInfoEx($"Verification key associated with enrollment {enrollment.AuthenticatorEnrollmentId} removed from the device, the key was found: {wasKeyRemoved}");

            // The method is saved again with only its possession identifier.
            return await this.UpdateAndPersistAuthenticatorMethods(enrollResponse.AuthenticatorMethods, updateInfo.Item3, null, null).ConfigureAwait(false);
        }

        private async Task<(Uri, IOrganizationInformation, IDeviceCredentialIdentifier, IDeviceCredentialIdentifier, IDeviceCredentialIdentifier)> GetDataForUserVerificationUpdate(IDeviceEnrollment enrollment)
        {
            // NOTE this strategy of using the url set on the account at enroll *could* fail when this url changes
            var orgInfo = await this.StorageManager.GetDataAsync<OrganizationInformation>(enrollment.OrganizationId).ConfigureAwait(false);
            // The enrollment's stored link is preferred. When it is missing or not absolute, the
            // URI is built from the org's internal URL and the path idp/authenticators/{enrollment
            // id}.
            if (!Uri.TryCreate(enrollment.EnrollmentLink, UriKind.Absolute, out var authenticatorUri))
            {
                OktaAuthenticator.Logger.WriteWarningEx($"Authenticator link is missing on enrollment {enrollment.AuthenticatorEnrollmentId}");

                if (!Uri.TryCreate(orgInfo.InternalUrl, UriKind.Absolute, out var orgUri))
                {
                    var message = orgInfo.InternalUrl + " is not a valid absolute URI, cannot update the enrollment.";
                    OktaAuthenticator.Logger.WriteErrorEx(message);
                    throw new OktaException(message);
                }

                authenticatorUri = orgUri.BuildUri($"idp/authenticators/{enrollment.AuthenticatorEnrollmentId}", null);
            }

            // Picks the first cached signed nonce method whose id belongs to this enrollment; none
            // found throws.
            var method = (await this.GetVerificationMethodsAsync().ConfigureAwait(false)).FirstOrDefault(f => f.Type == AuthenticationMethodType.SignedNonce && enrollment.MethodEnrollmentIds.Contains(f.Id));
            if (method == null)
            {
                throw new OktaException($"Failed to retrieve the signed nonce verification method associated with account {enrollment.AuthenticatorEnrollmentId}");
            }

            // Missing credential types leave their variables null, which callers use to tell which
            // keys exist.
            method.Credentials.TryGetValue(VerificationCredentialType.ProofOfPossession, out var possessionKeyId);
            method.Credentials.TryGetValue(VerificationCredentialType.UserPresence, out var verificationKeyId);
            method.Credentials.TryGetValue(VerificationCredentialType.UserVerificationBioOrPin, out var uvBioOrPinKeyId);

            return (authenticatorUri, orgInfo, possessionKeyId, verificationKeyId, uvBioOrPinKeyId);
        }

        private async Task<bool> SaveVerificationMethod(string methodId, AuthenticationMethodType methodType, params (VerificationCredentialType, IDeviceCredentialIdentifier)[] credentials)
        {
            // Each call builds a fresh record, so saving it replaces the whole stored credential
            // map for that method id.
            var entry = new AuthenticatorVerificationMethod(methodId, methodType);

            foreach (var (credentialType, deviceCredentialIdentifier) in credentials)
            {
                // Null identifiers are skipped, so the map holds only the keys that actually
                // exist.
                if (deviceCredentialIdentifier != null)
                {
                    entry.Credentials.Add(credentialType, deviceCredentialIdentifier);
                }
            }

            // The storage manager's success flag becomes this method's result, which
            // UpdateAndPersistAuthenticatorMethods combines across methods.
            return await this.StorageManager.PutDataAsync(entry.Id, entry).ConfigureAwait(false);
        }

        private async Task<IDeviceEnrollment> TryGetLocalAuthenticator(string enrollmentId)
        {
            var enrollments = await this.GetEnrollments().ConfigureAwait(false);
            // Matching is case-insensitive, and the first match wins.
            return enrollments.FirstOrDefault(e => e.AuthenticatorEnrollmentId.Equals(enrollmentId, StringComparison.OrdinalIgnoreCase));
        }

        private async Task<TelemetryEventStatus> RemoveAuthenticatorFromServer(IDeviceEnrollment enrollment, IDeviceToken token)
        {
            // An enrollment link that is missing or not absolute gives OktaServerError without any
            // network call. Because that is not Success, local removal is then skipped.
            if (!Uri.TryCreate(enrollment?.EnrollmentLink, UriKind.Absolute, out var enrollmentUri))
            {
                OktaAuthenticator.Logger.WriteErrorEx($"Enrollment {enrollment.AuthenticatorEnrollmentId} has invalid enrollment link {enrollment?.EnrollmentLink}.");
                return TelemetryEventStatus.OktaServerError;
            }

            try
            {
                // The enrollment is deleted using its own self link and the provided token.
                await this.WebClient.DeleteObject(enrollmentUri, token).ConfigureAwait(false);
                return TelemetryEventStatus.Success;
            }
            catch (OktaWebException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                OktaAuthenticator.Logger.WriteWarningEx($"Failed to remove nonexistent account {ex.GetType().Name}: {ex.Message}");
                return TelemetryEventStatus.Success;
            }
        }

        private async Task<TelemetryEventStatus> RemoveEnrollmentLocally(IDeviceEnrollment enrollment)
        {
            // If the enrollment record cannot be removed, ClientError is returned and neither keys
            // nor the org record are touched.
            if (!await this.StorageManager.RemoveDataAsync<DeviceEnrollment>(enrollment.AuthenticatorEnrollmentId).ConfigureAwait(false))
            {
                return TelemetryEventStatus.ClientError;
            }

            // Methods and their keys are removed before the org record is considered.
            await this.RemoveUnreferrencedVerificationMethods(enrollment).ConfigureAwait(false);
            await this.RemoveUnreferrencedOrganizations(enrollment).ConfigureAwait(false);
            return TelemetryEventStatus.Success;
        }

        private async Task<bool> RemoveUnreferrencedVerificationMethods(IDeviceEnrollment enrollment)
        {
            var result = false;

            var methods = await this.GetVerificationMethodsAsync().ConfigureAwait(false);

            // Only methods listed on this enrollment are considered. Ids with no cached method are
            // skipped.
            foreach (var methodId in enrollment.MethodEnrollmentIds)
            {
                var existingMethod = methods.FirstOrDefault(v => v.Id == methodId);
                if (existingMethod != null)
                {
                    if (existingMethod.Credentials != null)
                    {
                        // Every key the method references is removed from the device, whatever its
                        // credential type.
                        foreach (var deviceCredentialIdentifier in existingMethod.Credentials.Values)
                        {
                            result = this.credentialManagerAbstraction.RemoveCredential(deviceCredentialIdentifier);
                        }
                    }

                    // The method record itself is removed from storage after its keys.
                    result &= await this.StorageManager.RemoveDataAsync<AuthenticatorVerificationMethod>(existingMethod.Id).ConfigureAwait(false);
                }
            }

            return result;
        }

        private async Task<bool> RemoveUnreferrencedOrganizations(IDeviceEnrollment enrollment)
        {
            var result = false;
            var enrollments = await this.GetEnrollments().ConfigureAwait(false);
            // The removed enrollment is excluded by id, so it is not counted whether or not the
            // store event has already dropped it from the cache.
            var hasOrganizationReferences = enrollments.Any(e => e.OrganizationId == enrollment.OrganizationId && e.AuthenticatorEnrollmentId != enrollment.AuthenticatorEnrollmentId);
            if (!hasOrganizationReferences)
            {
                // The org record is removed only when no other enrollment references the same org.
                result = await this.StorageManager.RemoveDataAsync<OrganizationInformation>(enrollment.OrganizationId).ConfigureAwait(false);
            }

            return result;
        }

        private async Task<AuthenticatorOperationResult> TryUseEnrollmentById(
            string enrollmentId,
            Func<IDeviceEnrollment, Task<TelemetryEventStatus>> enrollmentOperation,
            TelemetryScenarioKey scenario,
            string correlationId = null,
            IEnumerable<(TelemetryDataKey dataKey, object value)> operationData = null)
        {
            // An empty id throws here, before any telemetry scenario is started.
            enrollmentId.EnsureNotNullOrEmpty(nameof(enrollmentId));

            // Stays UnknownError when an exception other than OktaWebException escapes, and the
            // finally block records that value.
            var operationStatus = TelemetryEventStatus.UnknownError;
            ITrackedOperation operation = null;

            try
            {
                operation = OktaAuthenticator.Telemetry.StartScenario(scenario);

                OktaAuthenticator.Telemetry.EnsureCorrelationId(correlationId);

                // Optional data, such as the enrollment update type, is attached only when at
                // least one item is given.
                if (operationData != null && operationData.Any())
                {
                    OktaAuthenticator.Telemetry.AddOperationData(operationData.ToArray());
                }

                OktaAuthenticator.Telemetry.AddScenarioData(TelemetryDataKey.OktaAuthenticatorId, enrollmentId);

                // A missing enrollment maps to ClientError and returns Failed without throwing.
                var enrollment = await this.TryGetLocalAuthenticator(enrollmentId).ConfigureAwait(false);
                if (enrollment == null)
                {
                    OktaAuthenticator.Logger.WriteWarningEx($"Enrollment with id {enrollmentId} was not found.");

                    operationStatus = TelemetryEventStatus.ClientError;
                    return GetAuthenticatorOperationResult(operationStatus);
                }

                // Org, user and device ids come from the local enrollment, so they are known even
                // when the operation later fails.
                OktaAuthenticator.Telemetry.AddScenarioData(
                     (TelemetryDataKey.OktaOrgId, enrollment.OrganizationId),
                     (TelemetryDataKey.OktaUserId, enrollment.UserId),
                     (TelemetryDataKey.OktaDeviceId, enrollment.DeviceId));

                // The operation's status decides both the telemetry status and the returned
                // result.
                operationStatus = await enrollmentOperation(enrollment).ConfigureAwait(false);
                return GetAuthenticatorOperationResult(operationStatus);
            }
            catch (OktaWebException ex)
            {
                // Server errors are recorded as OktaServerError and rethrown to the caller.
                OktaAuthenticator.Logger.WriteErrorEx($"Operation on enrollment {enrollmentId} failed due to Okta server error: {ex.GetType().Name} - {ex.Message}");
                operationStatus = TelemetryEventStatus.OktaServerError;
                throw;
            }
            finally
            {
                // Runs on every exit path, including early returns, so each started scenario gets
                // a status and is disposed.
                operation?.SetStatus(operationStatus);
                operation?.Dispose();
            }
        }

        private async Task<AuthenticatorOperationResult> TryUseEnrollmentByIdWithAuthentication(
            string enrollmentId,
            Func<IDeviceEnrollment, IDeviceToken, Task<TelemetryEventStatus>> authenticatedEnrollmentOperation,
            Func<IDeviceEnrollment, Task<TelemetryEventStatus>> continuationOperation,
            string correlationId,
            TelemetryScenarioKey scenario)
        {
            // Ensuring the id once lets the silent attempt and the fallback attempt share the same
            // correlation id.
            correlationId = OktaAuthenticator.Telemetry.EnsureCorrelationId(correlationId);

            return await this.TryUseEnrollmentById(
                enrollmentId,
                async (enrollment) =>
                {
                    // The org record is read for each operation to get the internal URL used for
                    // the silent token.
                    var orgInfo = await this.StorageManager.GetDataAsync<OrganizationInformation>(enrollment.OrganizationId).ConfigureAwait(false);

                    // Wraps silent token generation in the token-and-cancelled shape that
                    // UpdateAuthenticatorObject expects. The silent path never reports
                    // cancellation.
                    async Task<(IDeviceToken, bool)> AuthenticationOperation() => (await this.DeviceContextManager.GenerateKeyAuthenticationToken(enrollment, orgInfo.InternalUrl, correlationId, false).ConfigureAwait(false), false);

                    // First attempt. OktaException failures other than web exceptions come back as
                    // a status plus the error message and platform code.
                    var (operationStatus, error, errorCode) = await this.UpdateAuthenticatorObject(
                        enrollment,
                        AuthenticationOperation,
                        async (e, t) => await authenticatedEnrollmentOperation(e, t).ConfigureAwait(false)).ConfigureAwait(false);

                    // if the update is not successful due to expired access token
                    // then invoke the auth handler with the reason
                    if (operationStatus == TelemetryEventStatus.Success)
                    {
                        // Records that the silent signed-nonce token was enough.
                        OktaAuthenticator.Telemetry.AddOperationData(TelemetryDataKey.EnrollmentUpdateType, "Server_SignedNonce");
                    }
                    else if (this.CredentialEventHandler == null || this.CredentialEventHandler.OnAuthenticationRequired == null)
                    {
                        // With no callback registered, the failed first attempt's status is kept
                        // and no second attempt is made.
                        OktaAuthenticator.Telemetry.AddOperationData(TelemetryDataKey.EnrollmentUpdateType, "NONE");
                        OktaAuthenticator.Logger.WriteErrorEx("Authentication callback in credential event handler was not set.");
                    }
                    else
                    {
                        // Token update did not succeed due to OIDC token expired or other unexpected error cases
                        // Invoking auth handler callback (ui based authentication handler if set) to perform oidc auth
                        OktaAuthenticator.Telemetry.AddOperationData(TelemetryDataKey.EnrollmentUpdateType, "Server_OIDC");

                        // The payload passes on the error and error code from the silent attempt,
                        // so the handler can see why it was asked to authenticate.
                        var eventPayload = new AuthenticationFallbackEventPayload(enrollment.ExternalUrl, correlationId, enrollment.AuthenticatorEnrollmentId, enrollment.UserId, error, errorCode);

                        (operationStatus, error, errorCode) = await this.UpdateAuthenticatorObject(
                            enrollment,
                            async () => await this.CredentialEventHandler.OnAuthenticationRequired(CredentialEventType.SilentAuthenticationFailed, eventPayload).ConfigureAwait(false),
                            async (e, t) => await authenticatedEnrollmentOperation(e, t).ConfigureAwait(false)).ConfigureAwait(false);

                        // In UI/PC, if the user cancels authentication then update was not successful and then set operation status to cancel
                        // In mobile apps those scenario will not occur since the mobile app should not invoke callback without ui
                        if (operationStatus == TelemetryEventStatus.Unknown && eventPayload.ErrorCode == PlatformErrorCode.UserCancelled)
                        {
                            // Unknown arises when the handler returned no token and no
                            // cancellation. If the handler set the payload's error code to
                            // UserCancelled, the outcome is reported as Cancelled.
                            operationStatus = TelemetryEventStatus.UserCancelled;
                        }
                    }

                    // The continuation runs only after a successful server step, and its status
                    // replaces the server step's status.
                    if (operationStatus == TelemetryEventStatus.Success)
                    {
                        if (continuationOperation != null)
                        {
                            return await continuationOperation(enrollment).ConfigureAwait(false);
                        }
                    }

                    return operationStatus;
                },
                scenario,
                correlationId).ConfigureAwait(false);
        }

        private async Task<(TelemetryEventStatus, string, PlatformErrorCode)> UpdateAuthenticatorObject(IDeviceEnrollment enrollment, Func<Task<(IDeviceToken, bool)>> authenticationOperation, Func<IDeviceEnrollment, IDeviceToken, Task<TelemetryEventStatus>> authenticatedEnrollmentOperation)
        {
            // Remains Unknown when authentication yields neither a token nor a cancellation.
            var result = TelemetryEventStatus.Unknown;
            string error = null;
            var errorCode = PlatformErrorCode.None;

            try
            {
                // The boolean reports a user cancellation. A null token without cancellation skips
                // the operation.
                var (token, isCancelled) = await authenticationOperation().ConfigureAwait(false);
                if (isCancelled)
                {
                    result = TelemetryEventStatus.UserCancelled;
                }
                else if (token != null)
                {
                    result = await authenticatedEnrollmentOperation(enrollment, token).ConfigureAwait(false);
                }
            }
            catch (OktaException ex) when (ex is not OktaWebException)
            {
                OktaAuthenticator.Logger.WriteWarningEx($"Failed authenticator update with {ex.GetType().Name}: {ex.Message}");
                error = ex.Message;
                errorCode = ex.GetPlatformErrorCode();
                result = errorCode.GetTelemetryStatus(false);
            }

            return (result, error, errorCode);
        }

        /// <summary>
        /// The template's placeholders are filled in the order property name, operation name, then
        /// type. So {2} shows the static type T of the checked value.
        /// </summary>
        private void CheckResponsePropertyNotNull<T>(T obj, string propertyName, string operationName) => this.CheckResponseProperty(obj, propertyName, operationName, p => p != null, "Required property {0} of type {2} not set for operation {1}");

        /// <summary>
        /// Rejects both null and empty strings with the same message template as the null check.
        /// </summary>
        private void CheckResponsePropertyNotEmptyString(string str, string propertyName, string operationName) => this.CheckResponseProperty(str, propertyName, operationName, p => !string.IsNullOrEmpty(p), "Required property {0} of type {2} not set for operation {1}");

        private void CheckResponseProperty<T>(T obj, string propertyName, string operationName, Func<T, bool> condition, string messageTemplate)
        {
            if (!condition(obj))
            {
                // Formatted with the invariant culture. For example, checking
                // enrollResponse.Device during PostAuthenticatorEnrollment produces a message
                // naming that property, that operation and the device payload type.
                var message = string.Format(CultureInfo.InvariantCulture, messageTemplate, propertyName, operationName, typeof(T));
                OktaAuthenticator.Logger.WriteErrorEx(message);
                // Every failed check is logged as an error and then thrown as an OktaException,
                // which TryUseEnrollmentById does not treat as a server error.
                throw new OktaException(message);
            }
        }
    }
}
