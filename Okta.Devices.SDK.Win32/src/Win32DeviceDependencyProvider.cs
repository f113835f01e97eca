/*
 * Base dependency provider for Windows. Subclasses supply the application, credential options,
 * logger, storage manager and sandbox, and this class builds the platform-specific parts from
 * them. The credential manager and device information are created fresh on each call from the
 * current abstract results. Optional services for plugins, OS profiles and the sandbox are
 * registered on request into the given registrar.
 */
using System;
using Okta.Devices.SDK.Authenticator;
using Okta.Devices.SDK.Bindings;
using Okta.Devices.SDK.DependencyInjection;
using Okta.Devices.SDK.Signals.Integrations;
using Okta.Devices.SDK.Windows;
using Okta.Devices.SDK.Windows.Signals.Integrations;
using Okta.Devices.SDK.Credentials;
using Okta.Devices.SDK.Win32.Implementations;

namespace Okta.Devices.SDK.Win32
{
    /// <summary>
    /// Implementation of <see cref="IOktaDevicesDependencyProvider"/> that provides default implementations of
    /// dependencies for this operating system.
    /// </summary>
    public abstract class Win32DeviceDependencyProvider : IOktaDevicesDependencyProvider
    {
        #region Abstract Methods

        /// <inheritdoc />
        public abstract IAuthenticatorApplication GetAuthenticatorApplication();

        /// <inheritdoc />
        public abstract ICredentialOptions GetCredentialOptions();

        /// <inheritdoc />
        public abstract ILogger GetLogger();

        /// <inheritdoc />
        public abstract IStorageManager GetStorageManager();

        /// <inheritdoc />
        protected abstract IAuthenticatorSandbox GetAuthenticatorSandbox();

        #endregion Abstract Methods

        #region IDependencyProvider Methods

        /// <inheritdoc />
        public virtual ICredentialManager GetCredentialManager()
        {
            // GetAuthenticatorApplication and GetAuthenticatorSandbox are called anew each time,
            // so every call builds a new manager from whatever the subclass returns then.
            return new WindowsCngCredentialManager(GetAuthenticatorApplication(), GetAuthenticatorSandbox());
        }

        /// <inheritdoc />
        public virtual IDeviceInformation GetDeviceInformation()
        {
            // A null application is treated as the normal (single-user) mode, giving standard device
            // information.
            switch (GetAuthenticatorApplication()?.OperationMode ?? AuthenticatorOperationMode.Normal)
            {
                // Only roaming virtual desktop profile mode gets its own device information type.
                case AuthenticatorOperationMode.RoamingVirtualDesktopProfiles:
                    return new RoamingVirtualDesktopProfileDeviceInformation();
                case AuthenticatorOperationMode.Normal:
                // Multi-user mode and any unlisted mode fall through to the standard Win32 device
                // information.
                case AuthenticatorOperationMode.MultiUserMode:
                default:
                    return new Win32DeviceInformation();
            }
        }

        /// <inheritdoc />
        public virtual bool OnOptionalDependencyRequest(Type serviceType, IDependencyRegistrar dependencyRegistrar)
        {
            if (dependencyRegistrar == null)
            {
                // With no registrar nothing can be registered, so the request is reported as
                // unhandled.
                return false;
            }

            if (serviceType == typeof(IPluginManagerProvider))
            {
                // Registered as a singleton, so the registrar creates the implementation type and
                // hands out one instance.
                dependencyRegistrar.RegisterSingleton<IPluginManagerProvider, WindowsPluginManagerProvider>();
                return true;
            }

            if (serviceType == typeof(IPlatformOSProfileAbstraction))
            {
                dependencyRegistrar.RegisterSingleton<IPlatformOSProfileAbstraction, WindowsOSProfileAbstraction>();
                return true;
            }

            if (serviceType == typeof(IAuthenticatorSandbox))
            {
                // Registers the sandbox instance the subclass returns at this moment; later
                // requests get that same object, not a fresh call.
                dependencyRegistrar.RegisterInstance<IAuthenticatorSandbox>(GetAuthenticatorSandbox());
                return true;
            }

            // Any other service type is left unhandled for the caller to resolve.
            return false;
        }

        #endregion IDependencyProvider Methods
    }
}
