namespace Okta.IdentityService.Injector
{
    /// <summary>
    /// Has a list of all the call related to Simple Injector
    /// </summary>
    public interface IOktaDeviceAccessDependencyContainer
    {
        /// <summary>
        /// Function for getting resolving a Dependency base of its type.
        /// </summary>
        /// <typeparam name="T">Type of Class.</typeparam>
        /// <returns>Instance of the requested type.</returns>
        T GetInstance<T>() where T : class;
    }
}
