using System;

namespace Okta.Devices.SDK.DependencyInjection
{
    /// <summary>
    /// Dependency registration interface exposed for SDKs to customize their implementation
    /// without dependency errors.
    /// </summary>
    public interface IDependencyContainer
    {
        /// <summary>
        /// Register common dependencies to the supplied dependency registrar
        /// </summary>
        /// <param name="dependencyRegistrar">Common dependency registrar</param>
        void RegisterDependencies(IDependencyRegistrar dependencyRegistrar);
    }

    /// <summary>
    /// Dependency registrar interface exposed for SDKs to register their implementation
    /// without dependency errors. Useful when using different dependency frameworks.
    /// The methods is equivalent to what is supported by SimpleInjector.
    /// </summary>
    public interface IDependencyRegistrar
    {
        /// <summary>
        /// Create an explicit instance type against an interface
        /// </summary>
        /// <param name="instance">instance type</param>
        /// <typeparam name="T">instance type</typeparam>
        void RegisterInstance<T>(T instance) where T : class;

        /// <summary>
        /// Create an explicit instance type against an interface
        /// </summary>
        /// <param name="serviceType">final exposed instance</param>
        /// <param name="instance">instance type</param>
        void RegisterInstance(Type serviceType, object instance);

        /// <summary>
        /// Create and register a singleton service type instance.
        /// </summary>
        /// <typeparam name="TInterface">The interface type to return.</typeparam> 
        /// <typeparam name="TConcrete">The instance that will be created and returned.</typeparam>
        void RegisterSingleton<TInterface, TConcrete>()
            where TInterface : class
            where TConcrete : class, TInterface;

        /// <summary>
        /// Create and register a singleton service type instance
        /// </summary>
        /// <param name="serviceType">The interface type to return</param>
        /// <param name="instanceType">The instance that will be created and returned</param>
        void RegisterSingleton(Type serviceType, Type instanceType);
    }
}
