namespace Okta.Devices.SDK.DependencyInjection
{
    using System;

    /// <summary>
    /// Interface that provides dependencies to the Device SDK on demand.
    /// </summary>
    public interface IOktaDevicesDependencyProvider
    {
        /// <summary>
        /// Provides a logger instance configured for the service broker
        /// </summary>
        /// <remarks>This method will be called once by the SDK</remarks>
        /// <returns>Broker tool logger instance</returns>
        ILogger GetLogger();

        /// <summary>
        /// Returns the storage manager instance to be used by the SDK.
        /// </summary>
        /// <remarks>This method will be called once by the SDK</remarks>
        /// <returns>Storage manager to be used by the SDK to persist data.</returns>
        IStorageManager GetStorageManager();

        /// <summary>
        /// Returns the device information abstraction to use in the SDK.
        /// </summary>
        /// <remarks>This method will be called once by the SDK</remarks>
        /// <returns>Device information instance to be consumed by SDK.</returns>
        IDeviceInformation GetDeviceInformation();

        /// <summary>
        /// Returns the application instance used by the SDK.
        /// </summary>
        /// <remarks>This method will be called once by the SDK</remarks>
        /// <returns>The application instance to be used by the SDK.</returns>
        Authenticator.IAuthenticatorApplication GetAuthenticatorApplication();

        /// <summary>
        /// Returns provider that can be used to query and return options specifying
        /// available configuration to create new authenticator credentials.
        /// </summary>
        /// <remarks>This method will be called once by the SDK</remarks>
        /// <returns>Credential options instance to be used by SDK.</returns>
        ICredentialOptions GetCredentialOptions();
        
        /// <summary>
        /// Returns the credential manager instance to be used for data protection purposes.
        /// </summary>
        /// <remarks>This method will be called once by the SDK</remarks>
        /// <returns>Credential manager instance to be used by SDK</returns>
        Credentials.ICredentialManager GetCredentialManager();
        
        /// <summary>
        /// Method that gets invoked when the Okta SDK registers a dependency that is not provided by the default dependency list.
        /// The default SDK dependency list includes the following dependencies:
        /// IStorageManager, IDeviceInformation, IAuthenticatorApplication, ICredentialOptions, ICredentialManager, ILogger.
        /// SDKs may take a dependency on any SDK abstraction and this method will be called when those dependencies are requested.
        /// </summary>
        /// <param name="serviceType">Service type being requested</param>
        /// <param name="dependencyRegistrar">Registrar instance that allows SDK to register special registrations
        /// without modifying the dependency list provided</param>
        /// <returns>True if the service type was handled by us, false otherwise.</returns>
        bool OnOptionalDependencyRequest(Type serviceType, IDependencyRegistrar dependencyRegistrar);
    }
}
