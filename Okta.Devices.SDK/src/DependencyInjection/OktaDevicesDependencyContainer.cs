namespace Okta.Devices.SDK.DependencyInjection
{
    using Okta.Devices.SDK.Authentication;
    using Okta.Devices.SDK.Authenticator;
    using Okta.Devices.SDK.Authenticator.Integrations;
    using Okta.Devices.SDK.Bindings;
    using Okta.Devices.SDK.Credentials;
    using Okta.Devices.SDK.FeatureFlags;
    using Okta.Devices.SDK.Identity;
    using Okta.Devices.SDK.Serialization;
    using Okta.Devices.SDK.Signals;
    using Okta.Devices.SDK.Signals.Integrations;
    using Okta.Devices.SDK.Telemetry;
    using Okta.Devices.SDK.Telemetry.Internal;
    using Okta.Devices.SDK.WebClient;

    /// <summary>
    /// Registers the dependencies of the SDK: those supplied by an <see cref="IOktaDevicesDependencyProvider"/>,
    /// and the SDK's own implementations of its other abstractions, which the provider may replace.
    /// </summary>
    internal class OktaDevicesDependencyContainer : IDependencyContainer
    {
        private readonly IOktaDevicesDependencyProvider dependencyProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="OktaDevicesDependencyContainer"/> class.
        /// </summary>
        /// <param name="dependencyProvider">The provider of the SDK's dependencies.</param>
        public OktaDevicesDependencyContainer(IOktaDevicesDependencyProvider dependencyProvider)
        {
            this.dependencyProvider = dependencyProvider;
        }

        /// <inheritdoc />
        public void RegisterDependencies(IDependencyRegistrar dependencyRegistrar)
        {
            // The default dependency list: each provider method is called once, and its result is
            // the instance for the whole life of the container.
            dependencyRegistrar.RegisterInstance<ILogger>(this.dependencyProvider.GetLogger());
            dependencyRegistrar.RegisterInstance<IStorageManager>(this.dependencyProvider.GetStorageManager());
            dependencyRegistrar.RegisterInstance<IDeviceInformation>(this.dependencyProvider.GetDeviceInformation());
            dependencyRegistrar.RegisterInstance<IAuthenticatorApplication>(this.dependencyProvider.GetAuthenticatorApplication());
            dependencyRegistrar.RegisterInstance<ICredentialOptions>(this.dependencyProvider.GetCredentialOptions());
            dependencyRegistrar.RegisterInstance<ICredentialManager>(this.dependencyProvider.GetCredentialManager());

            this.RegisterOptional<ITelemetryTracker, DefaultTelemetryTracker>(dependencyRegistrar);
            this.RegisterOptional<ITelemetryContext, TelemetryContext>(dependencyRegistrar);
            this.RegisterOptional<IAppAssemblyInformation, AppAssemblyInformation>(dependencyRegistrar);
            this.RegisterOptional<IAuthenticatorSandbox, BaseAuthenticatorSandbox>(dependencyRegistrar);
            this.RegisterOptional<ICredentialManagerAbstraction, CredentialManagerAbstraction>(dependencyRegistrar);
            this.RegisterOptional<ICertificateChainValidator, X509ChainValidator>(dependencyRegistrar);
            this.RegisterOptional<ISecureConnnectionValidator, DefaultSecureConnectionValidator>(dependencyRegistrar);
            this.RegisterOptional<IWebRequestProperties, OktaWebRequestProperties>(dependencyRegistrar);
            this.RegisterOptional<IOktaWebClient, OktaWebClient>(dependencyRegistrar);
            this.RegisterOptional<ICertificateFetcher, StoreCertificateFetcher>(dependencyRegistrar);
            this.RegisterOptional<IDeviceSignalProvider, DeviceSignalProvider>(dependencyRegistrar);
            this.RegisterOptional<IAuthenticatorPluginConfiguration, DefaultAuthenticatorPluginConfiguration>(dependencyRegistrar);
            this.RegisterOptional<IPluginManagerProvider, CorePluginManagerProvider>(dependencyRegistrar);
            this.RegisterOptional<IPluginSignalManagerFactory, DefaultPluginSignalManagerFactory>(dependencyRegistrar);
            this.RegisterOptional<IDeviceContextManager, DeviceContextManager>(dependencyRegistrar);
            this.RegisterOptional<IJsonWebTokenValidatorFactory<DeviceChallengeTokenBaseRequestPayload>, DeviceChallengeRequestTokenValidatorFactory<DeviceChallengeTokenBaseRequestPayload>>(dependencyRegistrar);
            this.RegisterOptional<IBindingEventHandler, DefaultBindingEventHandler>(dependencyRegistrar);
            this.RegisterOptional<IFeatureProviderConfiguration, FeatureProviderConfiguration>(dependencyRegistrar);
            this.RegisterOptional<IFeatureProviderFactory, DefaultFeatureProviderFactory>(dependencyRegistrar);
            this.RegisterOptional<IDeviceFeatureManager, DeviceFeatureManager>(dependencyRegistrar);

            // The SDK has no implementation of its own for this one, so it is registered only when
            // the provider supplies it.
            this.dependencyProvider.OnOptionalDependencyRequest(typeof(IPlatformOSProfileAbstraction), dependencyRegistrar);
        }

        /// <summary>
        /// Lets the provider register the service type first, and registers the SDK's implementation
        /// as a singleton when the provider does not handle it.
        /// </summary>
        /// <typeparam name="TService">The service type.</typeparam>
        /// <typeparam name="TImplementation">The SDK's implementation of the service type.</typeparam>
        /// <param name="dependencyRegistrar">The registrar the registrations are added to.</param>
        private void RegisterOptional<TService, TImplementation>(IDependencyRegistrar dependencyRegistrar)
            where TService : class
            where TImplementation : class, TService
        {
            if (!this.dependencyProvider.OnOptionalDependencyRequest(typeof(TService), dependencyRegistrar))
            {
                dependencyRegistrar.RegisterSingleton<TService, TImplementation>();
            }
        }
    }
}
