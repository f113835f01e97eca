using System;

using Okta.Devices.SDK.DependencyInjection;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Telemetry;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// The SDK entry point, which provides access to its services and logging.
    /// </summary>
    public sealed class OktaAuthenticator : IDisposable
    {
        /// <summary>
        /// Created on first use of Instance. If CreateInstance throws, Lazy caches that exception
        /// and rethrows it on every later access for the life of the process.
        /// </summary>
        private static Lazy<OktaAuthenticator> lazyInstance = new Lazy<OktaAuthenticator>(CreateInstance);

        private static IDependencyContainer instanceDependencyContainer = null;

        private OktaAuthenticator(IDependencyContainer dependencyContainer)
        {
            this.Injector = new DependencyInjector(dependencyContainer);
            this.Injector.Initialize();

            this.TelemetryContext = this.Injector.GetInstance<ITelemetryContext>();
            // The static Logger is set only here, so it stays null until the instance has been
            // created, unless it is assigned directly.
            OktaAuthenticator.Logger = this.TelemetryContext;
        }

        /// <summary>
        /// The <see cref="ILogger"/> instance used to process and log debug messages.
        /// </summary>
        public static ILogger Logger { get; set; }

        /// <summary>
        /// Source information for telemetry tracking
        /// </summary>
        public static ITelemetryContext Telemetry => OktaAuthenticator.Instance.TelemetryContext;

        /// <summary>
        /// Gets the Okta SDK instance.
        /// </summary>
        internal static OktaAuthenticator Instance => lazyInstance.Value;

        internal static bool IsInitialized => lazyInstance.IsValueCreated;

        /// <summary>
        /// The dependency injector used to resolve services.
        /// </summary>
        internal DependencyInjector Injector { get; private set; }

        /// <summary>
        /// The telemetry context of this instance.
        /// </summary>
        internal ITelemetryContext TelemetryContext { get; private set; }

        /// <summary>
        /// Disposes the instance and starts a new lazyInstance, so Initialize can be called again.
        /// </summary>
        public static void Close()
        {
            if (lazyInstance.IsValueCreated)
            {
                Instance.Dispose();
                instanceDependencyContainer = null;
                lazyInstance = new Lazy<OktaAuthenticator>(CreateInstance);
            }
        }

        /// <summary>
        /// Fetches an instance of the required service type.
        /// </summary>
        /// <typeparam name="TService">The type of the service.</typeparam>
        public static TService GetService<TService>()
            where TService : class
        {
            return OktaAuthenticator.Instance.Injector.GetInstance<TService>();
        }

        /// <summary>
        /// Gets the instance of the service required.
        /// </summary>
        /// <param name="serviceType">Type of the service.</param>
        public static object GetService(Type serviceType)
        {
            return OktaAuthenticator.Instance.Injector.GetInstance(serviceType);
        }

        /// <summary>
        /// Do basic initialization SDK features before they are used.
        /// </summary>
        /// <param name="dependencyProvider">An <see cref="IOktaDevicesDependencyProvider"/> instance that lets the Okta SDK know where to load assemblies from.</param>
        public static void Initialize(IOktaDevicesDependencyProvider dependencyProvider)
        {
            // The container is read only when the Lazy is first evaluated, so replacing it
            // afterwards would have no effect. Refusing here makes that explicit.
            if (lazyInstance.IsValueCreated)
            {
                throw new OktaException("Initialize cannot be called after OktaAuthenticator instance was used.");
            }

            dependencyProvider.EnsureNotNull(nameof(dependencyProvider));

            // A later call before first use replaces the earlier container; the last provider
            // given wins.
            instanceDependencyContainer = new OktaDevicesDependencyContainer(dependencyProvider);
        }

        /// <summary>
        /// Releases resources consumed by the SDK and shuts down all of its functionality.
        /// </summary>
        public void Dispose()
        {
            this.Injector.Dispose();
            this.TelemetryContext?.Dispose();
        }

        private static OktaAuthenticator CreateInstance()
        {
            // Thrown inside the Lazy factory, so this failure is cached too. See lazyInstance.
            if (instanceDependencyContainer == null)
            {
                throw new OktaException("Initialize must be called before OktaAuthenticator is used.");
            }

            return new OktaAuthenticator(instanceDependencyContainer);
        }
    }
}
