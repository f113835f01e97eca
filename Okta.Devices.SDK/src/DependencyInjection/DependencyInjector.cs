namespace Okta.Devices.SDK.DependencyInjection
{
    using System;
    using SimpleInjector;

    /// <summary>
    /// Defines Container And Registers Classes as container.
    /// </summary>
    internal class DependencyInjector : IDisposable
    {
        private readonly IDependencyContainer dependencyContainer;
        private readonly Container container;
        private bool isDisposed = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="DependencyInjector"/> class.
        /// </summary>
        /// <param name="dependencyContainer">Register classes.</param>
        public DependencyInjector(IDependencyContainer dependencyContainer)
        {
            this.container = new Container();
            this.dependencyContainer = dependencyContainer;
        }

        /// <summary>
        /// Gets instance of Service type.
        /// </summary>
        /// <typeparam name="TService">Service Type.</typeparam>
        /// <returns>Instance of Service Type.</returns>
        public TService GetInstance<TService>() where TService : class
        {
            // Call Initialize first; resolving locks the container against later registrations.
            return this.container?.GetInstance<TService>();
        }

        /// <summary>
        /// Gets instance of Service type.
        /// </summary>
        /// <param name="serviceType">Service Type.</param>
        /// <returns>Instance of Service Type.</returns>
        public object GetInstance(Type serviceType)
        {
            return this.container?.GetInstance(serviceType);
        }

        /// <summary>
        /// Registers and verify object.
        /// </summary>
        public void Initialize()
        {
            // Registrations must all be added before Verify or any resolve, because the container
            // refuses new ones after that.
            this.dependencyContainer.RegisterDependencies(new DependencyRegistrar(this.container));
            // VerifyOnly builds every registration once and throws on a broken one, but skips the
            // diagnostic analysis.
            this.container.Verify(VerificationOption.VerifyOnly);
        }

        /// <summary>
        /// Performs a dispose.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Performs a dispose.
        /// </summary>
        /// <param name="disposing">Indicates whether the object needs disposal.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls dispose the container only once.
            if (!this.isDisposed)
            {
                // False means a finalizer call, so the managed container is left alone.
                if (disposing)
                {
                    this.container?.Dispose();
                }

                this.isDisposed = true;
            }
        }
    }
}
