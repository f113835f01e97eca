/*
 * Gives the SDK this application's own dependencies: an authenticator application for the client
 * id, 2048-bit RSA key options, a console logger at warning level, and a SQLite database "sdk.db"
 * with a "keys" subfolder for key files, both in one folder. Device information and the
 * active-session check come from DevicePlatform. The SDK builds its services by calling these
 * overrides, which share the folder, client id and event handler fixed at construction.
 */
using System;
using System.IO;
using FileKeyStore;
using Okta.Devices.SDK;
using Okta.Devices.SDK.Authentication;
using Okta.Devices.SDK.Authenticator;
using Okta.Devices.SDK.Bindings;
using Okta.Devices.SDK.Credentials;
using Okta.Devices.SDK.DependencyInjection;
using Okta.Devices.SDK.Win32;
using DevicePlatform;

namespace SdkCaller
{
    /// <summary>
    /// The application's dependencies for the SDK: its OAuth client, key options, logger and storage in
    /// a folder of its own. The OS key store, the active-session check and the native parts of the
    /// device information are Windows-only, so the stand-ins from stubs/ take their place.
    /// </summary>
    internal class SdkCallerProvider : Win32DeviceDependencyProvider
    {
        private readonly string folder;
        private readonly string clientId;
        private readonly ApplicationEventHandler eventHandler;

        public SdkCallerProvider(string folder, string clientId, ApplicationEventHandler eventHandler)
        {
            this.folder = folder;
            this.clientId = clientId;
            this.eventHandler = eventHandler;
            // The folder is created before any factory method runs, so it exists when the storage
            // manager is asked to put sdk.db in it. CreateDirectory does nothing when the folder
            // is already there.
            Directory.CreateDirectory(folder);
        }

        public override IAuthenticatorApplication GetAuthenticatorApplication() => new AuthenticatorApplication(this.clientId);

        /// <summary>
        /// Keys are 2048-bit RSA with no creation flags. The same eventHandler object is also
        /// registered below as the IBindingEventHandler, so one object serves both the credential
        /// options and the binding events.
        /// </summary>
        public override ICredentialOptions GetCredentialOptions() =>
            new AuthenticatorCredentialOptions(AuthenticatorKeyCreationFlags.None, this.eventHandler, 2048, DeviceCredentialType.Rsa);

        public override ILogger GetLogger() => new ConsoleLogger(LogLevel.Warning);

        public override IStorageManager GetStorageManager() => new SQLiteStorageManager(this.folder, "sdk.db");

        public override IDeviceInformation GetDeviceInformation() => new MachineDeviceInformation();

        public override ICredentialManager GetCredentialManager() => new FileKeyStoreCredentialManager(Path.Combine(this.folder, "keys"));

        /// <summary>
        /// Two optional services are answered here, and returning true tells the registrar they are
        /// now registered. ProcessSessionProfile is registered as a singleton. The binding handler
        /// is the exact instance passed to the constructor. Every other service type falls through
        /// to the base provider.
        /// </summary>
        public override bool OnOptionalDependencyRequest(Type serviceType, IDependencyRegistrar dependencyRegistrar)
        {
            if (serviceType == typeof(IPlatformOSProfileAbstraction))
            {
                dependencyRegistrar.RegisterSingleton<IPlatformOSProfileAbstraction, ProcessSessionProfile>();
                return true;
            }

            if (serviceType == typeof(IBindingEventHandler))
            {
                dependencyRegistrar.RegisterInstance<IBindingEventHandler>(this.eventHandler);
                return true;
            }

            return base.OnOptionalDependencyRequest(serviceType, dependencyRegistrar);
        }

        protected override IAuthenticatorSandbox GetAuthenticatorSandbox() => new BaseAuthenticatorSandbox();
    }
}
