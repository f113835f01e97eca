using System;
using System.Security;
using Okta.Devices.SDK.Credentials;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Windows.Native.Interop;

namespace Okta.Devices.SDK.Windows
{
    /// <summary>
    /// An in-process Windows Sandbox account.
    /// </summary>
    public class AuthenticatorSandbox : BaseAuthenticatorSandbox, IDisposable
    {
        #region Private Members
        private readonly string name;
        private SecureString secret;
        private bool disposed;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="AuthenticatorSandbox"/> class.
        /// </summary>
        /// <param name="sandboxName">Sandbox name.</param>
        /// <param name="secret">The secret that can be used to impersonate this sandbox.</param>
        public AuthenticatorSandbox(string sandboxName, SecureString secret)
            : base(!string.IsNullOrEmpty(sandboxName) && secret != null)
        {
            // The instance counts as configured only when both a non-empty name and a secret are
            // given. It takes ownership of the secret and disposes it in Dispose.
            name = sandboxName;
            this.secret = secret;
        }
        #endregion

        #region Static Methods
        /// <summary>
        /// Creates a sandbox for impersonation.
        /// </summary>
        /// <param name="sandboxName">The sandbox name.</param>
        /// <param name="secret">The secret that was/will be used to impersonate this sandbox.</param>
        /// <param name="profileDirectory">The profile directory for this sandbox (optional).</param>
        /// <returns>
        /// A <see cref="SandboxCreationResult"/> representing the result of the creation attempt.
        /// </returns>
        public static SandboxCreationResult CreateSandboxAccount(string sandboxName, SecureString secret, string profileDirectory)
        {
            // Fails fast before any account call. profileDirectory is not checked here and is
            // passed through as given.
            sandboxName.EnsureNotNullOrBlank(nameof(sandboxName));
            secret.EnsureNotNull(nameof(secret));

            var checkResult = AccountLibrary.CheckAccountExists(sandboxName);

            // If the existence check itself fails, creation is still attempted, and the add result
            // decides the outcome.
            if (checkResult.Code.IsSuccessStatus() && checkResult.Result)
            {
                return SandboxCreationResult.AlreadyExists;
            }

            var result = AccountLibrary.AddAuthenticatorSandboxAccount(sandboxName, secret, profileDirectory);

            if (result.IsSuccess)
            {
                return SandboxCreationResult.Success;
            }

            return SandboxCreationResult.UnknownError;
        }

        /// <summary>
        /// Removes a sandbox, thus denying access to further impersonation.
        /// </summary>
        /// <param name="sandboxName">The name of the sandbox to remove.</param>
        /// <returns><code>true</code> if the sandbox was removed, otherwise <code>false</code>.</returns>
        public static bool RemoveSandboxAccount(string sandboxName)
        {
            // There is no validation here, and any failure to remove the account comes back as
            // false.
            return AccountLibrary.RemoveAccount(sandboxName).IsSuccess;
        }
        #endregion

        #region Overridden Methods
        /// <summary>
        /// Checks sandbox functionality.
        /// </summary>
        /// <param name="loadUserProfile">If true, will try to load user profile.</param>
        /// <returns>A <see cref="SandboxIntegrityState"/> value.</returns>
        public override SandboxIntegrityState CheckFunctionality(bool loadUserProfile)
        {
            // An unconfigured sandbox has no name or secret to check with, so the base result
            // applies.
            if (!IsConfigured)
            {
                return base.CheckFunctionality(loadUserProfile);
            }

            return AccountLibrary.CheckSandboxIntegrity(name, secret, loadUserProfile);
        }

        /// <summary>
        /// Updates the sandbox password (secret).
        /// </summary>
        /// <param name="newPassword">The new password (secret).</param>
        /// <returns>
        /// A value indicating whether the operation was a success or not.
        /// </returns>
        public override bool UpdatePassword(SecureString newPassword)
        {
            if (!IsConfigured)
            {
                return false;
            }

            // The current secret authorises the change. Only on success is it disposed and
            // replaced; on failure the old secret stays in use and the caller still owns
            // newPassword.
            if (AccountLibrary.UpdateAccountPassword(name, secret, newPassword).IsSuccess)
            {                
                secret.Dispose();
                secret = newPassword;
                return true;
            }

            return false;
        }
        #endregion

        #region API
        /// <summary>
        /// Moves a sandbox profile directory to another location.
        /// </summary>
        public ProfileMoveResult MigrateProfileLocation(string newProfileDirectory)
        {
            if (!IsConfigured)
            {
                return ProfileMoveResult.ProfileNotFound;
            }

            // This is a best-effort to extract some useful info for telemetry in case of a failure.
            bool wasWorking = CheckFunctionality(false) == SandboxIntegrityState.Ready;
            // Item1 is the move outcome, and Item2 is the destination used below to move the
            // profile back.
            var moveRet = AccountLibrary.MoveAccountProfileLocation(name, secret, newProfileDirectory);
            var ret = moveRet.Result.Item1;
            if (ret != ProfileMoveResult.ProfileNotFound)
            {
                // From here on, wasWorking means the sandbox worked before the move but not after
                // it. This is skipped when the profile was not found.
                wasWorking = wasWorking && CheckFunctionality(false) != SandboxIntegrityState.Ready;
            }

            // Try our best to make sure everything is fine after the move.
            if (moveRet.Result.Item1 == ProfileMoveResult.ProfileNotFound || wasWorking)
            {
                // Moves the profile back to Item2. If the sandbox works after that, the result
                // becomes InconsistentOriginal instead of the move outcome.
                var checkRet = AccountLibrary.MoveAccountProfileLocation(name, secret, moveRet.Result.Item2);
                if (CheckFunctionality(false) == SandboxIntegrityState.Ready)
                {
                    ret = ProfileMoveResult.InconsistentOriginal;
                }

                OktaAuthenticator.Telemetry.ReportError($"Sandbox profile migration failed: " +
                                                        $"{moveRet.Result.Item1}|{wasWorking}|{checkRet.Result.Item1}|{ret}");
            }

            return ret;
        }
        #endregion

        #region IDisposable Methods
        /// <summary>
        /// Disposes this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><code>true</code> to release both managed and unmanaged resources; <code>false</code> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                // Uses the null-conditional because the constructor accepts a null secret, and a
                // second call finds it already null.
                secret?.Dispose();
                secret = null;
            }

            disposed = true;
        }
        #endregion

        #region BaseAuthenticatorSandbox Implementation
        protected override IDisposable CreateImpersonationContext()
        {
            return AccountLibrary.StartImpersonatingAccount(name, secret, false).Checked();
        }

        protected override void RunWithImpersonation(Action code)
        {
            // Null code or an unconfigured sandbox goes to the base implementation instead of
            // running as the account.
            if (IsConfigured && code != null)
            {
                OktaAuthenticator.Logger.WriteDebugEx($"Running code in sandbox {name}.");
                using (StartImpersonation())
                {
                    code();
                }
            }
            else
            {
                base.RunWithImpersonation(code);
            }
        }
        #endregion
    }
}
