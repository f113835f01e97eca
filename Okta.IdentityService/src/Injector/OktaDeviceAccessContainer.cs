using System;
using Okta.DeviceAccess.Core.Configuration;
using Okta.DeviceAccess.Core.DPAPIHelper;
using Okta.DeviceAccess.Core.Logging;
using Okta.DeviceAccess.Core.Registry;
using Okta.DeviceAccess.Core.Telemetry;
using Okta.Devices.SDK;
using Okta.IdentityService.AssemblyValidator;
using Okta.IdentityService.Configuration;
using Okta.IdentityService.DirectAuth;
using Okta.IdentityService.FactorManagementHandler;
using Okta.IdentityService.Helpers;
using Okta.IdentityService.InterprocessCommunication;
using Okta.IdentityService.LogonProvider;
using Okta.IdentityService.MfaUserChallenge;
using Okta.IdentityService.OnlineFactorManager;
using Okta.IdentityService.Policies;
using Okta.IdentityService.Storage;
using Okta.IdentityService.YubiKey;
using SimpleInjector;

namespace Okta.IdentityService.Injector
{
    /// <summary>
    /// The service's composition root. InitializeInjector must run first (BraviVik's OnStart calls
    /// it); every service class is then resolved from the one verified container.
    /// </summary>
    public static class OktaDeviceAccessContainer
    {
        private static Container container;

        /// <summary>
        /// Registers the service's classes, hands the file logger to the SDK's static logger and
        /// verifies that every registration can be built.
        /// </summary>
        public static void InitializeInjector()
        {
            InitializeInjector(null);
        }

        /// <summary>
        /// As InitializeInjector; overrideRegistrations may replace registrations, as a test does
        /// with the machine-bound parts, before the container is verified.
        /// </summary>
        internal static void InitializeInjector(Action<Container> overrideRegistrations)
        {
            var newContainer = new Container();
            RegisterDependencies(newContainer);
            if (overrideRegistrations != null)
            {
                newContainer.Options.AllowOverridingRegistrations = true;
                overrideRegistrations(newContainer);
            }

            // The SDK code the service uses (SQLiteStorageManager) logs through the static logger,
            // so it is set before Verify builds the storage.
            OktaAuthenticator.Logger = newContainer.GetInstance<IOktaDeviceAccessFileLogger>();
            newContainer.Verify();
            container = newContainer;
        }

        /// <summary>
        /// Resolves a registered service; InitializeInjector must have run.
        /// </summary>
        public static T GetInstance<T>() where T : class
        {
            return container.GetInstance<T>();
        }

        private static void RegisterDependencies(Container container)
        {
            // One configuration and one file logger, each under both of their interfaces.
            var configuration = Lifestyle.Singleton.CreateRegistration<OktaDeviceAccessConfiguration>(container);
            container.AddRegistration<IOktaDeviceAccessConfiguration>(configuration);
            container.AddRegistration<ILogConfiguration>(configuration);
            var fileLogger = Lifestyle.Singleton.CreateRegistration<OktaDeviceAccessFileLogger>(container);
            container.AddRegistration<IOktaDeviceAccessFileLogger>(fileLogger);
            container.AddRegistration<ILogger>(fileLogger);

            container.RegisterSingleton<IOktaDeviceAccessEventLogger, OktaDeviceAccessEventLogger>();
            container.RegisterSingleton<IAnalyticsManager, AnalyticsManager>();
            container.RegisterSingleton<IActivityManager, ActivityManager>();
            container.RegisterSingleton<IRegistryHelper, RegistryHelper>();
            container.RegisterSingleton<IDpapiHelper, DpapiHelper>();
            container.RegisterSingleton<IStorageManager>(() =>
            {
                var storageConfiguration = container.GetInstance<IOktaDeviceAccessConfiguration>();
                return new SQLiteStorageManager(
                    storageConfiguration.StorageFolder,
                    storageConfiguration.StorageFileName,
                    storageConfiguration.StorageEncryptionKey);
            });
            container.RegisterInstance<IOktaDeviceAccessDependencyContainer>(new OktaDeviceAccessDependencyContainer(container));

            container.RegisterSingleton<IMachineState, MachineState>();
            container.RegisterSingleton<IActiveDirectoryUtils, ActiveDirectoryUtils>();
            container.RegisterSingleton<IProcessHelper, ProcessHelper>();
            container.RegisterSingleton<IYubiKeyHelper, YubiKeyHelper>();
            container.RegisterSingleton<IAssemblyVerifier, AssemblyVerifier>();
            container.RegisterSingleton<IDirectAuthClient, DirectAuthClient>();
            container.RegisterSingleton<IOktaDeviceAccessPolicies, OktaDeviceAccessPolicies>();
            container.RegisterSingleton<IFactorManagementHandlerFactory, FactorManagementHandlerFactory>();

            // The provider keeps the live logon sessions; the listeners are stopped as the
            // instances that were started.
            container.RegisterSingleton<IDesktopLogonProvider, DesktopLogonProviderImpl>();
            container.RegisterSingleton<IOktaDeviceAccessLogonListener, LogonListener>();
            container.RegisterSingleton<IOfflineFactorManagementListener, OfflineFactorManagementListener>();

            // A new instance per logon and per user.
            container.Register<IUserLogonSession, UserLogonSession>();
            container.Register<IOktaDeviceAccessUserPolicies, OktaDeviceAccessUserPolicies>();
            container.Register<IUserPoliciesStorage, UserPolicyRegistryStorage>();
            container.Register<IPasswordUserChallenge, PasswordUserChallenge>();
            container.Register<ITotpMfaUserChallenge, TotpMfaUserChallengeImpl>();
            container.Register<IYubiKeyMfaUserChallenge, YubiKeyMfaUserChallenge>();
            container.Register<IDirectAuthOvPushChallenge, DirectAuthOvPushChallenge>();
            container.Register<IDirectAuthOvTotpChallenge, DirectAuthOvTotpChallenge>();
            container.Register<IOnlineFactorManager, OnlineFactorManager.OnlineFactorManager>();
            container.Register<IOnlineMfaUserChallenge, OnlineMfaUserChallenge>();
        }
    }
}
