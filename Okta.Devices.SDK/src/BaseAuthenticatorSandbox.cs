using System;
using System.Security;

using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Common functions concerning sandbox manipulation.
    /// </summary>
    public class BaseAuthenticatorSandbox : IAuthenticatorSandbox
    {
        /// <inheritdoc/>
        public BaseAuthenticatorSandbox() : this(isConfigured: false)
        {
        }

        /// <summary>
        /// Creates an instance of the type specifying if the sandbox is configured or not.
        /// </summary>
        /// <param name="isConfigured">Whether the sandbox is configured or not.</param>
        protected BaseAuthenticatorSandbox(bool isConfigured)
        {
            // The flag is fixed at construction; this base class never changes it.
            IsConfigured = isConfigured;
        }

        /// <inheritdoc/>
        public bool IsConfigured { get; }

        /// <inheritdoc/>
        public virtual SandboxIntegrityState CheckFunctionality(bool loadUserProfile)
        {
            return SandboxIntegrityState.Unknown;
        }

        /// <inheritdoc/>
        public void RunImpersonated(Action code)
        {
            if (code != null)
            {
                // A null delegate is ignored.
                this.RunWithImpersonation(code);
            }
        }

        /// <inheritdoc/>
        public T RunImpersonated<T>(Func<T> code)
        {
            T result = default(T);
            // If code is null, calling it inside the lambda throws NullReferenceException. The
            // null check above sees the lambda, not code.
            this.RunImpersonated(() => result = code());
            return result;
        }

        public IDisposable StartImpersonation()
        {
            // The base class returns null, so callers must cope with a null disposable.
            return CreateImpersonationContext();
        }

        /// <inheritdoc />
        public virtual bool UpdatePassword(SecureString newPassword)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Runs the given code impersonated as the application user.
        /// </summary>
        /// <param name="code">The code to execute.</param>
        /// <remarks>
        /// If the sandbox is not configured, then this method will execute the given code without impersonation.
        /// </remarks>
        protected virtual void RunWithImpersonation(Action code)
        {
            // This base always runs the code as the current user; subclasses override it to
            // impersonate.
            OktaAuthenticator.Logger.WriteDebugEx("Sandbox was not configured, running code as current user.");
            if (code != null)
            {
                code();
            }
        }

        /// <summary>
        /// Creates the impersonation context.
        /// </summary>
        protected virtual IDisposable CreateImpersonationContext()
        {
            return null;
        }
    }
}
