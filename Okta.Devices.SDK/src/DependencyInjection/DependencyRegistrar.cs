namespace Okta.Devices.SDK.DependencyInjection
{
    using System;
    using SimpleInjector;

    /// <summary>
    /// Registers dependencies into a SimpleInjector container.
    /// </summary>
    internal class DependencyRegistrar : IDependencyRegistrar
    {
        private readonly Container container;

        /// <summary>
        /// Initializes a new instance of the <see cref="DependencyRegistrar"/> class.
        /// </summary>
        /// <param name="container">The container the registrations are added to.</param>
        public DependencyRegistrar(Container container)
        {
            this.container = container;
        }

        /// <inheritdoc />
        public void RegisterInstance<T>(T instance) where T : class
        {
            this.container.RegisterInstance<T>(instance);
        }

        /// <inheritdoc />
        public void RegisterInstance(Type serviceType, object instance)
        {
            this.container.RegisterInstance(serviceType, instance);
        }

        /// <inheritdoc />
        public void RegisterSingleton<TInterface, TConcrete>()
            where TInterface : class
            where TConcrete : class, TInterface
        {
            this.container.RegisterSingleton<TInterface, TConcrete>();
        }

        /// <inheritdoc />
        public void RegisterSingleton(Type serviceType, Type instanceType)
        {
            this.container.RegisterSingleton(serviceType, instanceType);
        }
    }
}
