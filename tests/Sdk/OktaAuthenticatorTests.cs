/*
 * Starts the static SDK with a test dependency provider backed by a SQLite file in a fresh
 * temporary folder, then checks what the SDK serves. Initialize sets process-wide state, so each
 * test must end with Close, which Dispose does. The second test shows that after Close a new
 * Initialize replaces the storage manager. The provider supplies a logger, the storage, fixed
 * device facts, application and credential options, and a credential manager that cannot create
 * keys.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Okta.Devices.SDK;
using Okta.Devices.SDK.Authenticator;
using Okta.Devices.SDK.Authenticator.Entities;
using Okta.Devices.SDK.Credentials;
using Okta.Devices.SDK.Credentials.Internal;
using Okta.Devices.SDK.DependencyInjection;
using Okta.Devices.SDK.Signals;
using Xunit;

namespace Security.Tests.Sdk
{
    public class OktaAuthenticatorTests : IDisposable
    {
        /// <summary>
        /// A GUID-named folder under the temp path for each test instance keeps each test's
        /// database apart.
        /// </summary>
        private readonly string storeDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Close runs before the folder is deleted, so the SDK stops serving the storage
            // manager built on it; the recursive delete removes the database file together with
            // the folder.
            OktaAuthenticator.Close();
            Directory.Delete(this.storeDirectory, true);
        }

        [Fact]
        public async Task InitializedSdkServesTheAccountManagerOnANewStore()
        {
            OktaAuthenticator.Initialize(new TestProvider(this.storeDirectory));

            // The manager pulls its services from OktaAuthenticator in its constructor, so the
            // caller creates it; the container cannot build it while it is being verified.
            using var accountManager = new AuthenticatorAccountManager();

            Assert.NotNull(OktaAuthenticator.Logger);
            // A new store has no enrollments, so both the list and the enrolled flag must report
            // none.
            Assert.Empty(await accountManager.GetEnrollments());
            Assert.False(await accountManager.IsEnrolled());
        }

        [Fact]
        public void CloseLetsInitializeRunAgain()
        {
            var first = new TestProvider(this.storeDirectory);
            OktaAuthenticator.Initialize(first);
            // Same compares references, so the exact instance the provider built must be the one
            // served.
            Assert.Same(first.StorageManager, OktaAuthenticator.GetService<IStorageManager>());

            OktaAuthenticator.Close();
            var second = new TestProvider(this.storeDirectory);
            OktaAuthenticator.Initialize(second);

            // Both providers open the same file name in the same folder, so only instance identity
            // tells which registration is live.
            Assert.Same(second.StorageManager, OktaAuthenticator.GetService<IStorageManager>());
        }

        /// <summary>
        /// The library caller's part: only the six provider methods, no optional dependencies.
        /// </summary>
        private sealed class TestProvider : IOktaDevicesDependencyProvider
        {
            public TestProvider(string storeDirectory)
            {
                // CreateDirectory does nothing when the folder exists, so both providers in the
                // second test can share it, and the storage manager always gets an existing
                // folder.
                Directory.CreateDirectory(storeDirectory);
                this.StorageManager = new SQLiteStorageManager(storeDirectory, "sdk.db");
            }

            /// <summary>
            /// Exposed so tests can compare it with what the SDK serves.
            /// </summary>
            public SQLiteStorageManager StorageManager { get; }

            public ILogger GetLogger() => new InMemoryLogger(100);

            public IStorageManager GetStorageManager() => this.StorageManager;

            public IDeviceInformation GetDeviceInformation() => new TestDeviceInformation();

            public IAuthenticatorApplication GetAuthenticatorApplication() => new AuthenticatorApplication("test-client");

            public ICredentialOptions GetCredentialOptions() =>
                new AuthenticatorCredentialOptions(AuthenticatorKeyCreationFlags.None, null, 2048, DeviceCredentialType.Rsa);

            public ICredentialManager GetCredentialManager() => new NoKeyStoreCredentialManager();

            public bool OnOptionalDependencyRequest(Type serviceType, IDependencyRegistrar dependencyRegistrar) => false;
        }

        /// <summary>
        /// Stands in for the OS key store, which is absent here; these tests create no keys.
        /// </summary>
        private sealed class NoKeyStoreCredentialManager : ICredentialManager
        {
            public bool SupportsHardwareKeys => false;

            public bool SupportsBiometricKeys => false;

            /// <summary>
            /// Creating or loading a key throws, so a test that reached key creation would fail
            /// rather than work with a fake key; existence checks and removal just report false.
            /// </summary>
            public IDeviceCredential CreateKey(CredentialCreationOptions options) => throw new NotSupportedException();

            public IDeviceCredential LoadKey(CredentialAccessOptions options) => throw new NotSupportedException();

            public bool KeyExists(IDeviceCredentialIdentifier id) => false;

            public bool RemoveKey(IDeviceCredentialIdentifier id) => false;
        }

        private sealed class TestDeviceInformation : IDeviceInformation
        {
            public string DeviceName => Environment.MachineName;
            public OktaDevicePlatform Platform => OktaDevicePlatform.Windows;
            public string OsVersion => Environment.OSVersion.Version.ToString();
            public string Manufacturer => null;
            public string Model => null;
            public string SerialNumber => null;
            public string Udid => null;
            public string Imei => null;
            public string Meid => null;
            public string Sid => null;
            public string HardwareKeyHash => null;
            public string Domain => null;
            public bool RootPrivileges => false;
            public bool FullDiskEncryption => false;
            public bool SecureHardwarePresent => false;
            /// <summary>
            /// default gives each enum's zero value.
            /// </summary>
            public DiskEncryptionType DiskEncryptionType => default;
            public ScreenLockType ScreenLockType => default;
        }
    }
}
