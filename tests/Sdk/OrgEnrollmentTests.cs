/*
 * Drives the device SDK end to end against a running OrgServer: enrollment, removal, adding and
 * removing a user verification key, reading org policy, the bootstrapping payload and the loopback
 * challenge answer. Each test instance initializes the static OktaAuthenticator with TestProvider
 * over its own temporary folder, so storage is real SQLite and keys go to the file key store. It
 * then builds an AuthenticatorAccountManager on top, and Dispose undoes both and deletes the
 * folder. Most tests start from Enroll, which gets an OTDT for alice from the server and enrolls
 * with it. Server-side effects are checked through the shared fixture, by waiting for or counting
 * lines the server process writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using DevicePlatform;
using FileKeyStore;
using Okta.Devices.SDK;
using Okta.Devices.SDK.Authenticator;
using Okta.Devices.SDK.Bindings;
using Okta.Devices.SDK.Credentials;
using Okta.Devices.SDK.DependencyInjection;
using Okta.Devices.SDK.FeatureFlags;
using Okta.Devices.SDK.Serialization;
using Okta.Devices.SDK.Win32;
using Xunit;

namespace Security.Tests.Sdk
{
    /// <summary>
    /// OktaAuthenticator is static, so these tests run apart from every other test.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class OrgEnrollmentCollection : ICollectionFixture<OrgServerFixture>
    {
        /// <summary>
        /// Shared by the CollectionDefinition and the Collection attribute on OrgEnrollmentTests,
        /// so xUnit builds one OrgServerFixture for the whole collection and every test talks to
        /// the same server process, whose output keeps growing across tests.
        /// </summary>
        public const string Name = "SDK against OrgServer";
    }

    /// <summary>
    /// The SDK's account and binding jobs through OktaAuthenticator, with the file key store and
    /// OrgServer; only the active-session check is a double.
    /// </summary>
    [Collection(OrgEnrollmentCollection.Name)]
    public class OrgEnrollmentTests : IDisposable
    {
        /// <summary>
        /// Client id that TestProvider hands to AuthenticatorApplication; as a const of the outer
        /// class it is reachable from the nested provider.
        /// </summary>
        private const string ClientId = "0oadesktopverify";
        private readonly OrgServerFixture org;
        /// <summary>
        /// A fresh folder per test instance, and xUnit makes a new instance for each test, so every
        /// test starts with an empty database and an empty key store.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly AuthenticatorAccountManager accounts;

        public OrgEnrollmentTests(OrgServerFixture org)
        {
            this.org = org;
            // Runs before the account manager is built, so the services tests later fetch from
            // OktaAuthenticator, such as storage and the credential manager, come from
            // TestProvider over this test's folder.
            OktaAuthenticator.Initialize(new TestProvider(this.folder));
            this.accounts = new AuthenticatorAccountManager();
        }

        public void Dispose()
        {
            // The manager is disposed and the authenticator closed before the folder is deleted,
            // because the database and key files they work over live in it.
            this.accounts.Dispose();
            OktaAuthenticator.Close();
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public async Task EnrollmentStoresAnEnrollmentWhoseKeysTheServerHolds()
        {
            var enrollment = await this.Enroll();

            // Assert.Same checks that GetEnrollments hands back the very instance
            // EnrollAuthenticator returned, and Single that exactly one enrollment exists.
            Assert.Same(enrollment, (await this.accounts.GetEnrollments()).Single());
            Assert.True(await this.accounts.IsEnrolled(enrollment.OrganizationId));
            // Picks the verification method belonging to this enrollment by matching its id
            // against MethodEnrollmentIds; Single throws if none or several match.
            var method = (await this.accounts.GetVerificationMethodsAsync()).Single(m => enrollment.MethodEnrollmentIds.Contains(m.Id));
            // WaitForLine polls the server output for up to about ten seconds, so the assertion
            // tolerates the server logging a little after the SDK call returns.
            this.org.WaitForLine($"enrolled {enrollment.AuthenticatorEnrollmentId} for alice");
            // The proof-of-possession key id showing up in the server output shows the server
            // received that key.
            this.org.WaitForLine(method.Credentials[VerificationCredentialType.ProofOfPossession].Id);

            // The org answers a token signed with the enrolled key.
            Assert.Equal(UvRequirementType.UvPreferred, await this.accounts.GetUvRequirement(enrollment.AuthenticatorEnrollmentId));
            // The default passed to GetFeatureValueAsync is false, so the assertion passes only
            // when a true value is actually obtained rather than the default.
            var analytics = new FeatureFlagProvider("AnalyticsCollectionEnabled", FeatureProviderTypes.OktaConfiguration, null);
            Assert.True(await OktaAuthenticator.GetService<IDeviceFeatureManager>().GetFeatureValueAsync(analytics, false));
        }

        [Fact]
        public async Task LoopbackAnswersAMintedChallengeAndRejectsOneSignedByAnotherKey()
        {
            // Enrolls alice so that challenges minted for her have a device enrollment behind
            // them.
            await this.Enroll();
            using var bindings = new AuthenticatorBindingManager();
            // ActiveSession stands in for the Windows session check and always reports an active
            // session.
            var loopback = new LoopbackAuthenticatorBinding(new ActiveSession());
            Assert.True(bindings.AddBinding(loopback));

            // This challenge is minted and signed by the server itself, so the device is expected
            // to accept it.
            var accepted = await this.PostChallenge(loopback, await this.org.MintChallenge("alice"));
            // Waits until the verify call caused by the accepted challenge has been logged, so the
            // count taken next already includes it.
            this.org.WaitForLine("POST /device-challenge/verify");
            // Baseline for the final check; because output accumulates across all tests on the
            // fixture, only a difference from this count shows what the forged challenge caused.
            var verifyCalls = this.org.CountLines("POST /device-challenge/verify");
            var forged = await this.org.MintChallenge("alice");
            // Keeps the token's header and payload but replaces its signature with one from an
            // unrelated key, so only the signer differs from a genuine challenge.
            forged.ChallengeRequest = ResignWithAnotherKey(forged.ChallengeRequest);
            var rejected = await this.PostChallenge(loopback, forged);

            Assert.Equal(HttpStatusCode.OK, accepted);
            // Exactly one line in the server output reports a challenge as answered: the accepted
            // one.
            Assert.Equal(1, this.org.CountLines(" answered by "));
            Assert.NotEqual(HttpStatusCode.OK, rejected);
            // The count is unchanged from the baseline, so the rejected challenge led to no verify
            // call at the server.
            Assert.Equal(verifyCalls, this.org.CountLines("POST /device-challenge/verify"));
        }

        [Fact]
        public async Task RemovalDeletesTheEnrollmentLocallyAndAtTheServer()
        {
            var enrollment = await this.Enroll();

            // Removal reports its outcome as an AuthenticatorOperationResult, which is compared
            // here rather than relying on an exception.
            Assert.Equal(AuthenticatorOperationResult.Success, await this.accounts.RemoveAuthenticator(enrollment.AuthenticatorEnrollmentId));

            Assert.Empty(await this.accounts.GetEnrollments());
            // Reads the storage service directly, not only the manager's list, so a leftover
            // DeviceEnrollment record in the database would fail the test.
            Assert.Empty(await OktaAuthenticator.GetService<IStorageManager>().GetAllAsync<DeviceEnrollment>());
            this.org.WaitForLine($"removed {enrollment.AuthenticatorEnrollmentId}");
        }

        [Fact]
        public async Task UserVerificationKeyIsAddedAndRemovedOnTheDeviceAndAtTheServer()
        {
            var enrollment = await this.Enroll();
            var id = enrollment.AuthenticatorEnrollmentId;
            // Enroll passes enableUserVerification: false, so no user verification key exists yet.
            Assert.False(await this.accounts.HasValidUserVerificationKey(id));

            // The org token comes from OrgToken, signed with the enrollment's key as the server
            // requires.
            Assert.Equal(AuthenticatorOperationResult.Success, await this.accounts.EnrollAuthenticatorUserVerification(id, await this.OrgToken(enrollment)));
            Assert.True(await this.accounts.HasValidUserVerificationKey(id));
            // The user verification key is the UserPresence credential of this enrollment's
            // method; its id is then matched against the server output.
            var key = (await this.accounts.GetVerificationMethodsAsync()).Single(m => enrollment.MethodEnrollmentIds.Contains(m.Id)).Credentials[VerificationCredentialType.UserPresence];
            this.org.WaitForLine($"updated {id}: user verification key {key.Id}");

            Assert.Equal(AuthenticatorOperationResult.Success, await this.accounts.RemoveAuthenticatorUserVerification(id));
            Assert.False(await this.accounts.HasValidUserVerificationKey(id));
            // The server records "none" once the key is removed from the enrollment.
            this.org.WaitForLine($"updated {id}: user verification key none");
            // The key is also gone from the file key store, not only detached from the enrollment.
            Assert.False(OktaAuthenticator.GetService<ICredentialManager>().KeyExists(key));
        }

        [Fact]
        public async Task OrgPolicyIsReadFromTheOrgsAuthenticatorSettings()
        {
            // orgserver.json: user_verification PREFERRED, the signed_nonce method ACTIVE.
            Assert.Equal(UvRequirementType.UvPreferred, await this.accounts.GetUvRequirement(new OktaOTDT(await this.org.IssueOtdt("alice")), this.org.Url));
            // IsFastPassEnabledForOrg takes an enrollment id, so an enrollment is made inline; the
            // policy call before it needs only an OTDT and the org URL.
            Assert.True(await this.accounts.IsFastPassEnabledForOrg((await this.Enroll()).AuthenticatorEnrollmentId));
        }

        [Fact]
        public async Task BootstrappingPayloadCarriesATokenTheOrgAcceptsForTheUser()
        {
            var enrollment = await this.Enroll();

            var payload = await this.accounts.GetEnrollmentBootstrappingPayload(enrollment.AuthenticatorEnrollmentId);

            Assert.Equal("aut1oktaverify", payload.AuthenticatorID);
            // The payload's TransactionHandle is used where an OTDT is expected; the org answering
            // the policy request with it shows the handle is a token the org accepts for the user.
            Assert.Equal(UvRequirementType.UvPreferred, await this.accounts.GetUvRequirement(new OktaOTDT(payload.TransactionHandle), this.org.Url));
        }

        /// <summary>
        /// Splits a compact JWS into header, payload and signature, signs "header.payload" with
        /// RS256 (SHA-256 and PKCS#1 v1.5 padding) under a freshly generated 2048-bit key, and
        /// rebuilds the token with that signature in base64url. A token with fewer than two dots
        /// makes the index access throw.
        /// </summary>
        private static string ResignWithAnotherKey(string token)
        {
            var parts = token.Split('.');
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                var signature = rsa.SignData(Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Base64url encoding: padding stripped, '+' becomes '-' and '/' becomes '_'; for
                // example "ab+/cd==" turns into "ab-_cd".
                return parts[0] + "." + parts[1] + "." + Convert.ToBase64String(signature).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        /// <summary>
        /// Gets a fresh OTDT for alice from the server and enrolls with default DeviceSignals and
        /// user verification off, returning the new enrollment.
        /// </summary>
        private async Task<IDeviceEnrollment> Enroll()
        {
            var otdt = await this.org.IssueOtdt("alice");
            return await this.accounts.EnrollAuthenticator(new OktaOTDT(otdt), this.org.Url, new DeviceSignals(), enableUserVerification: false);
        }

        /// <summary>
        /// The token the caller hands in stands for the user's org sign-in; OrgServer accepts one
        /// signed with the enrollment's key, which the SDK's internal token maker produces.
        /// </summary>
        private async Task<IDeviceToken> OrgToken(IDeviceEnrollment enrollment)
        {
            // Reads the non-public DeviceContextManager property of AuthenticatorManagerBase by
            // reflection; if the property is renamed, GetProperty returns null and the GetValue
            // call throws NullReferenceException.
            var contextManager = typeof(AuthenticatorManagerBase).GetProperty("DeviceContextManager", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this.accounts);
            // The method is looked up through the IDeviceContextManager interface of the runtime
            // type, so it is found whichever class implements it.
            var generate = contextManager.GetType().GetInterface("IDeviceContextManager").GetMethod("GenerateKeyAuthenticationToken");
            // Invoke returns object, so the result is cast to Task<IDeviceToken> before awaiting;
            // a different return type would throw InvalidCastException.
            return await (Task<IDeviceToken>)generate.Invoke(contextManager, new object[] { enrollment, this.org.Url, null, true });
        }

        /// <summary>
        /// Posts the serialized challenge as JSON to the loopback listener's "challenge" path with
        /// Origin set to the org URL, as a browser on the org's page would. It returns only the
        /// status code and does not call EnsureSuccessStatusCode, so the rejected case can be
        /// asserted instead of throwing.
        /// </summary>
        private async Task<HttpStatusCode> PostChallenge(LoopbackAuthenticatorBinding loopback, DeviceChallengePostBody body)
        {
            using (var http = new HttpClient())
            using (var request = new HttpRequestMessage(HttpMethod.Post, loopback.ListenerPrefix + "challenge"))
            {
                request.Headers.Add("Origin", this.org.Url);
                request.Content = new StringContent(body.SerializeToString(), Encoding.UTF8, "application/json");
                using (var response = await http.SendAsync(request))
                {
                    return response.StatusCode;
                }
            }
        }

        /// <summary>
        /// The active-session check is Windows-only (WTS); the test runs in the user's session.
        /// </summary>
        private sealed class ActiveSession : IPlatformOSProfileAbstraction
        {
            public bool RunningInActiveSession() => true;
        }

        /// <summary>
        /// The application approving the user's verification, as examples/SdkCaller does.
        /// </summary>
        private sealed class UserApproval : ICredentialEventHandler
        {
            /// <summary>
            /// Answers every interaction request at once with no owner window handle (IntPtr.Zero)
            /// and a fixed prompt text, so no user has to act.
            /// </summary>
            public Func<CredentialEventType, CredentialEventPayload, Task<CredentialUsageContext>> OnUserInteractionRequested =>
                (eventType, payload) => Task.FromResult(new CredentialUsageContext(IntPtr.Zero, "Verify it's you"));

            public Action<CredentialEventType, CredentialEventPayload> OnCredentialEventUpdate => null;

            public Func<CredentialEventType, AuthenticationRequiredEventPayload, Task<(IDeviceToken token, bool success)>> OnAuthenticationRequired => null;
        }

        /// <summary>
        /// The caller's part, as examples/SdkCaller does it, with the file key store.
        /// </summary>
        private sealed class TestProvider : Win32DeviceDependencyProvider
        {
            private readonly string folder;

            public TestProvider(string folder)
            {
                this.folder = folder;
                // Creates the folder up front, before storage and the key store are built inside
                // it.
                Directory.CreateDirectory(folder);
            }

            public override IAuthenticatorApplication GetAuthenticatorApplication() => new AuthenticatorApplication(ClientId);

            /// <summary>
            /// No extra key creation flags, UserApproval as the event handler, and 2048-bit RSA
            /// keys, the same size ResignWithAnotherKey uses.
            /// </summary>
            public override ICredentialOptions GetCredentialOptions() =>
                new AuthenticatorCredentialOptions(AuthenticatorKeyCreationFlags.None, new UserApproval(), 2048, DeviceCredentialType.Rsa);

            public override ILogger GetLogger() => new InMemoryLogger(1000);

            /// <summary>
            /// The SQLite database file sdk.db sits in the test folder, so Dispose's folder
            /// deletion removes it.
            /// </summary>
            public override IStorageManager GetStorageManager() => new SQLiteStorageManager(this.folder, "sdk.db");

            public override IDeviceInformation GetDeviceInformation() => new MachineDeviceInformation();

            /// <summary>
            /// Keys are written as files under the folder's keys subfolder.
            /// </summary>
            public override ICredentialManager GetCredentialManager() => new FileKeyStoreCredentialManager(Path.Combine(this.folder, "keys"));

            /// <summary>
            /// Returns false for IPlatformOSProfileAbstraction so the Windows session check is not
            /// registered this way; every other optional type is left to the base provider.
            /// </summary>
            public override bool OnOptionalDependencyRequest(Type serviceType, IDependencyRegistrar dependencyRegistrar) =>
                serviceType != typeof(IPlatformOSProfileAbstraction) && base.OnOptionalDependencyRequest(serviceType, dependencyRegistrar);

            protected override IAuthenticatorSandbox GetAuthenticatorSandbox() => new BaseAuthenticatorSandbox();
        }
    }
}
