using System;
using System.Security;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Runs code as a sandbox user. IsConfigured does not guarantee that the sandbox works, so call
    /// CheckFunctionality to confirm it is usable.
    /// </summary>
    public interface IAuthenticatorSandbox
    {
        /// <summary>
        /// Indicates whether sandbox has been generated (it doesn't mean that the sandbox is functional).
        /// </summary>
        bool IsConfigured { get; }

        /// <summary>
        /// Executes the given code while user is impersonated
        /// </summary>
        /// <param name="code">The code to execute while user is sandboxed.</param>
        void RunImpersonated(Action code);

        /// <summary>
        /// Executes the given function while user is impersonated
        /// </summary>
        /// <param name="code">The code to execute while user is sandboxed.</param>
        T RunImpersonated<T>(Func<T> code);

        /// <summary>
        /// Creates a view port into the users session while impersonating the sandbox user.
        /// Remains in place until disposed.
        /// </summary>
        /// <returns>The sandbox token acquired by logging on.</returns>
        IDisposable StartImpersonation();

        /// <summary>
        /// Performs a full check on the current state of the sandbox.
        /// </summary>
        /// <param name="loadUserProfile">Whether or not to load the users profile and the hive for further inspection.</param>
        /// <returns>The detailed verbose result of the check.</returns>
        SandboxIntegrityState CheckFunctionality(bool loadUserProfile);

        /// <summary>
        /// Updates the user's password that is stored in Windows Data Protection API storage.
        /// </summary>
        /// <param name="newPassword">The new password.</param>
        /// <returns>A boolean value indicating whether the update occurred or not.</returns>
        bool UpdatePassword(SecureString newPassword);
    }
}
