using SimpleInjector;

namespace Okta.IdentityService.Injector
{
    /// <summary>
    /// Resolves from the service's container, for the classes that build their parts per use
    /// (a logon session, its challenges, a factor handler).
    /// </summary>
    internal class OktaDeviceAccessDependencyContainer : IOktaDeviceAccessDependencyContainer
    {
        private readonly Container container;

        public OktaDeviceAccessDependencyContainer(Container container)
        {
            this.container = container;
        }

        public T GetInstance<T>() where T : class
        {
            return this.container.GetInstance<T>();
        }
    }
}
