using System;
using System.Collections.Generic;
using System.Linq;
using Okta.Devices.SDK.Authentication;
using Okta.Devices.SDK.Bindings;
using Okta.Devices.SDK.DependencyInjection;
using Okta.Devices.SDK.Exceptions;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Identity;
using Okta.Devices.SDK.Serialization;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Default implementation of the <see cref="IAuthenticatorBindingManager{AuthenticatorBinding}"/>
    /// </summary>
    public class AuthenticatorBindingManager : AuthenticatorManagerBase, IAuthenticatorBindingManager<AuthenticatorBinding>
    {
        /// <summary>
        /// Guards Dispose so a second call does not unregister the bindings again or dispose the
        /// base a second time.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// constructor for <see cref="AuthenticatorBindingManager" />
        /// </summary>
        public AuthenticatorBindingManager()
        {
            // The list starts empty. Bindings join it only through AddBinding, and only after
            // Register succeeds, so every entry has been registered with this listener.
            AuthenticationBindings = new List<AuthenticatorBinding>();
            // The listener is built in the constructor from services resolved through
            // OktaAuthenticator. This means creating the manager forces the SDK instance into
            // being, and it throws if Initialize was never called.
            BindingListener = new AuthenticatorBindingListener(
                DeviceContextManager,
                WebClient,
                OktaAuthenticator
                    .GetService<IJsonWebTokenValidatorFactory<DeviceChallengeTokenBaseRequestPayload>>(),
                OktaAuthenticator.GetService<IBindingEventHandler>());
        }

        internal IAuthenticatorBindingListener BindingListener { get; private set; }

        /// <summary>
        /// A collection of <see cref="AuthenticatorBinding">AuthenticatorBindings</see> active in the current authenticator instance.
        /// </summary>
        protected List<AuthenticatorBinding> AuthenticationBindings { get; private set; }

        #region IAuthenticatorBindingManager implementation

        /// <summary>
        /// Registers an <see cref="IAuthenticatorBinding"/> to the identity manager.
        /// </summary>
        /// <param name="binding">The <see cref="IAuthenticatorBinding"/> to be added.</param>
        /// <remarks>
        /// This needs to be done before invoking the <see cref="EnrollDeviceAuthenticatorAsync(string, string)"/> method, if the
        /// identity manager is to manage specific functionality.
        /// </remarks>
        public bool AddBinding(AuthenticatorBinding binding)
        {
            binding.EnsureNotNull(nameof(binding));

            // Contains relies on the binding's own equality. Adding the same binding twice is
            // refused, so it is never registered twice with the listener.
            if (AuthenticationBindings.Contains(binding))
            {
                OktaAuthenticator.Logger.WriteWarningEx(
                    $"Failed to add new {binding.Name} to binding manager because it already exists.");
                return false;
            }

            // Register runs before Add. If it throws OktaBindingException, the binding never
            // enters the list and the method returns false. Other exception types propagate.
            try
            {
                OktaAuthenticator.Logger.WriteInfoEx($"Registering and adding {binding.Name} to binding manager.");
                binding.Register(BindingListener);
                AuthenticationBindings.Add(binding);
            }
            catch (OktaBindingException)
            {
                OktaAuthenticator.Logger.WriteErrorEx($"Failed to register {binding.Name}.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets a collection of all bindings registered to the identity manager.
        /// </summary>
        public IList<AuthenticatorBinding> GetBindings()
        {
            // Returns the live list rather than a copy, so callers that change it change the
            // manager's state directly.
            return AuthenticationBindings;
        }

        /// <inheritdoc />
        public BindingStatus GetBindingStatus(AuthenticatorBinding binding)
        {
            if (!AuthenticationBindings.Contains(binding))
            {
                return BindingStatus.NotRegistered;
            }

            return BindingStatus.Registered;
        }

        /// <summary>
        /// Unregisters an <see cref="IAuthenticatorBinding"/> from the identity manager.
        /// </summary>
        /// <param name="binding">The <see cref="IAuthenticatorBinding"/> to be removed.</param>
        public bool RemoveBinding(AuthenticatorBinding binding)
        {
            binding.EnsureNotNull(nameof(binding));
            // DisableBinding returns false for a binding that is not registered, so removal
            // happens only for a binding found in the list and just unregistered.
            if (DisableBinding(binding))
            {
                OktaAuthenticator.Logger.WriteInfoEx($"Removing {binding.Name} from binding manager.");
                return AuthenticationBindings.Remove(binding);
            }

            return false;
        }

        #endregion IAuthenticatorBindingManager implementation

        #region IDisposable implementation

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                // Unregisters every binding but leaves them in the list; only RemoveBinding takes
                // entries out.
                foreach (IAuthenticatorBinding binding in GetBindings())
                {
                    DisableBinding(binding);
                }
            }

            base.Dispose(disposing);
            // Set after base.Dispose, so if the base throws, a later call will try again.
            disposed = true;
        }

        #endregion IDisposable implementation

        /// <summary>
        /// Unregisters without removing from the list. Null or unknown bindings return false
        /// without touching anything.
        /// </summary>
        private bool DisableBinding(IAuthenticatorBinding binding)
        {
            if (binding == null)
            {
                return false;
            }

            if (!AuthenticationBindings.Contains(binding))
            {
                OktaAuthenticator.Logger.WriteWarningEx(
                    $"Failed to disable {binding.Name} because it is not registered with binding manager.");
                return false;
            }

            OktaAuthenticator.Logger.WriteInfoEx($"Unregistering {binding.Name} from binding manager.");

            binding.Unregister();

            return true;
        }
    }
}
