/*
 * Manages local Windows accounts for a sandbox user. It resolves account SIDs, creates, checks,
 * removes and re-passwords accounts, moves profile folders, and logs an account on so the current
 * thread can impersonate it. Apart from the CurrentUserSidString getter and CheckSandboxIntegrity,
 * each public method runs its body inside NativeMethods.SafeUse. Those bodies signal native
 * failure by throwing, and callers read IsSuccess, Code and Value from the NativeOperationResult
 * they get back. CheckSandboxIntegrity chains the rest: it checks that the account exists,
 * impersonates it through StartImpersonatingAccount, then creates and deletes a throw-away key
 * while the impersonation is active.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Okta.Devices.SDK.Credentials;
using Okta.Devices.SDK.Windows.Extensions;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <remarks>
    /// References:
    /// Lsa Library Reference: https://docs.microsoft.com/en-us/windows/win32/secauthn/lsa-functions
    /// </remarks>
    internal class AccountLibrary
    {
        /// <summary>
        /// Cached SID string of the current user, filled on the first read of CurrentUserSidString.
        /// </summary>
        private static string userSidStringValue = null;

        public static string CurrentUserSidString
        {
            get
            {
                // Null means not yet resolved. If the lookup itself yields null, the field stays
                // null and the next read repeats the lookup.
                if (userSidStringValue == null)
                {
                    userSidStringValue = GetCurrentUserSidString().CheckedWithWarning();
                }

                return userSidStringValue;
            }
        }

        public static NativeOperationResult<byte[]> GetCurrentUserSid()
        {
            // A null account name is the path the current-user lookups rely on;
            // GetCurrentUserSidString goes through the same path via GetAccountSidString.
            return GetAccountSid(null);
        }

        public static NativeOperationResult<byte[]> GetAccountSid(string accountName)
        {
            // Two-pass sizing. The first AccountNameToSid call gets a zero buffer and only writes
            // the needed byte count into size. The process-heap buffer is then allocated at that
            // count, and the second call fills it. Only the second call's status is returned from
            // the lambda.
            return NativeMethods.SafeUse((ref uint size) =>
            {
                size = 0; // must initialize size here
                LSAAccountLibraryMethods.AccountNameToSid(accountName, IntPtr.Zero, ref size);
                var sid = new SafeProcessHeapByteArrayHandle((int)size);
                return LSAAccountLibraryMethods.AccountNameToSid(accountName, sid, ref size);
            }, "GetAccountSid");
        }

        public static NativeOperationResult<string> GetCurrentUserSidString()
        {
            return GetAccountSidString(null);
        }

        /// <summary>
        /// Builds on GetAccountSid: the binary SID is fetched first, and Throw raises a failed
        /// lookup inside SafeUse so no conversion is attempted on a missing value.
        /// </summary>
        public static NativeOperationResult<string> GetAccountSidString(string accountName)
        {
            return NativeMethods.SafeUse(() =>
            {
                var accSid = GetAccountSid(accountName);
                accSid.Throw();
                return LSAAccountLibraryMethods.SidToSidString(accSid.Value); // Take value and throw away safe handle wrapper
            }, "GetAccountSidString");
        }

        /// <summary>
        /// Reads the SID from the current thread's token, which belongs to the impersonated account
        /// while an impersonation started on this thread is active. The token handle is disposed
        /// when the using block ends.
        /// </summary>
        public static NativeOperationResult<string> GetSidFromImpersonationContext(SafeImpersonationContext context)
        {
            return NativeMethods.SafeUse(() =>
            {
                // advapi32!GetTokenInformation() will raise an exception if you've passed in an impersonation token
                using (var token = NativeMethodDefinition.OpenCurrentThreadToken().Checked())
                {
                    return LSAAccountLibraryMethods.GetSidFromToken(token.Value);
                }
            }, "GetSidFromImpersonationContext");
        }

        /// <summary>
        /// Same string result shape as the account lookups, but obtained through GetUserSidString
        /// with a null name.
        /// </summary>
        public static NativeOperationResult<string> GetMachineSidString()
        {
            return NativeMethods.SafeUse(() =>
                LSAAccountLibraryMethods.GetUserSidString(null)
            , "GetMachineSidString");
        }

        /// <summary>
        /// The registry key under HKEY_LOCAL_MACHINE that lists the profiles by SID.
        /// </summary>
        private const string ProfileListKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\";

        /// <summary>
        /// Checks whether a local account exists.
        /// </summary>
        public static NativeOperationResult<bool> CheckAccountExists(string accountName)
        {
            return NativeMethods.SafeUse(() =>
            {
                // Level 0 asks only for the account name, so the call serves as an existence test.
                // Any returned buffer is freed before the status is looked at, whether or not the
                // call succeeded.
                var status = NativeMethodDefinition.NetUserGetInfo(null, accountName, 0, out var info);
                if (info != IntPtr.Zero)
                {
                    NativeMethodDefinition.NetApiBufferFree(info);
                }

                // A missing user is the one status mapped to false. Any other status whose HRESULT
                // is a failure throws, and a success falls through to true.
                if (status == NativeMethodDefinition.NERR_UserNotFound)
                {
                    return false;
                }

                Marshal.ThrowExceptionForHR(NativeMethodDefinition.ToHResult(status));
                return true;
            }, "CheckAccountExists");
        }

        /// <summary>
        /// Creates a local user account for the sandbox, with a password that does not expire and,
        /// when given, its profile in profileDirectory.
        /// </summary>
        public static NativeOperationResult AddAuthenticatorSandboxAccount(string accountName, SecureString secret, string profileDirectory)
        {
            return NativeMethods.SafeUse(() =>
            {
                // The SecureString is copied into unmanaged memory only for the NetUserAdd and
                // NetUserSetInfo calls. The finally block zeroes and frees the copy even when a
                // call throws.
                var password = Marshal.SecureStringToGlobalAllocUnicode(secret);
                try
                {
                    // Level 1 account data: ordinary user privilege, plus UF_SCRIPT, which
                    // NetUserAdd requires at this level, combined with a password that does not
                    // expire.
                    var info = new NativeMethodDefinition.USER_INFO_1
                {
                        usri1_name = accountName,
                        usri1_password = password,
                        usri1_priv = NativeMethodDefinition.USER_PRIV_USER,
                        usri1_flags = NativeMethodDefinition.UF_SCRIPT | NativeMethodDefinition.UF_DONT_EXPIRE_PASSWD,
                    };
                    var status = NativeMethodDefinition.NetUserAdd(null, 1, ref info, out _);
                    // The profile path is set only after the account was added. If NetUserSetInfo
                    // then fails, its status is the one thrown, and the newly created account
                    // remains in place.
                    if (status == NativeMethodDefinition.NERR_Success && !string.IsNullOrEmpty(profileDirectory))
                    {
                        var profile = new NativeMethodDefinition.USER_INFO_1052 { usri1052_profile = profileDirectory };
                        // Level 1052 carries only the profile path, for example
                        // D:\Sandbox\Profile, so the rest of the account stays as created.
                        status = NativeMethodDefinition.NetUserSetInfo(null, accountName, 1052, ref profile, out _);
                    }

                    Marshal.ThrowExceptionForHR(NativeMethodDefinition.ToHResult(status));
                    return true;
                }
                finally
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(password);
                }
            }, "AddAuthenticatorSandboxAccount");
        }

        /// <summary>
        /// Deletes a local account together with its profile.
        /// </summary>
        public static NativeOperationResult RemoveAccount(string accountName)
        {
            // The profile is found by the account's SID, so it goes first; an account that never
            // logged on has none.
            return NativeMethods.SafeUse(() =>
            {
                // The profile is looked up by SID, so a failed SID lookup skips profile deletion
                // but still lets the account deletion run. DeleteProfile's own result is not
                // inspected.
                var sid = GetAccountSidString(accountName);
                if (sid.IsSuccess)
                {
                    NativeMethodDefinition.DeleteProfile(sid.Value, null, null);
                }

                // The NetUserDel status alone decides whether the whole removal succeeds or
                // throws.
                Marshal.ThrowExceptionForHR(NativeMethodDefinition.ToHResult(NativeMethodDefinition.NetUserDel(null, accountName)));
                return true;
            }, "RemoveAccount");
        }

        /// <summary>
        /// Checks that the sandbox account exists, can log on and be impersonated, and can create
        /// keys as itself.
        /// </summary>
        public static SandboxIntegrityState CheckSandboxIntegrity(string accountName, SecureString secret, bool loadUserProfile)
        {
            // A failed existence check is not treated as a missing account. Only a successful
            // check that answers false returns NotExist; otherwise the logon attempt decides.
            var exists = CheckAccountExists(accountName);
            if (exists.IsSuccess && !exists.Value)
            {
                return SandboxIntegrityState.NotExist;
            }

            var impersonation = StartImpersonatingAccount(accountName, secret, loadUserProfile);
            if (!impersonation.IsSuccess)
            {
                // The two password-state errors are compared as HRESULTs, because
                // StartImpersonatingAccount throws the last Win32 error converted to an HRESULT.
                // Any other logon, profile-load or impersonation failure maps to
                // CannotImpersonate.
                return impersonation.Code == NativeMethodDefinition.ToHResult(NativeMethodDefinition.ERROR_PASSWORD_EXPIRED) ||
                       impersonation.Code == NativeMethodDefinition.ToHResult(NativeMethodDefinition.ERROR_PASSWORD_MUST_CHANGE)
                    ? SandboxIntegrityState.PasswordExpired
                    : SandboxIntegrityState.CannotImpersonate;
            }

            // The impersonation context is disposed when the check ends, whichever state is
            // returned.
            using (impersonation.Value)
            {
                // A throw-away key is created and deleted in the account's own key store.
                var provider = KeyProviderType.Software.GetNativeName();
                // A fresh GUID in N format (32 hex digits, no dashes) makes each key name unique,
                // so a key left over from an earlier check cannot collide.
                var keyName = "SandboxIntegrityCheck_" + Guid.NewGuid().ToString("N");
                var key = CryptoLibrary.CreateSilentKeyPair(provider, keyName, "RSA", 2048, 0, 0);
                // The key handle is released before its success is examined; the check needs only
                // the ability to create a 2048-bit RSA key, not the key itself.
                key.Value?.Dispose();
                if (!key.IsSuccess)
                {
                    return SandboxIntegrityState.CannotCreateKeys;
                }

                // The delete result is not examined, so Ready depends only on the key having been
                // created.
                CryptoLibrary.DeletePrivateKey(provider, keyName, 0);
                return SandboxIntegrityState.Ready;
            }
        }

        /// <summary>
        /// Changes the password of an account, authorised by its current one.
        /// </summary>
        public static NativeOperationResult UpdateAccountPassword(string accountName, SecureString secret, SecureString newSecret)
        {
            return NativeMethods.SafeUse(() =>
            {
                // Both passwords exist in unmanaged memory only for the NetUserChangePassword
                // call. The finally block zeroes and frees both copies, even when the call throws.
                var oldPassword = Marshal.SecureStringToGlobalAllocUnicode(secret);
                var newPassword = Marshal.SecureStringToGlobalAllocUnicode(newSecret);
                try
                {
                    // The computer's name selects its own account database, as for a local account.
                    var status = NativeMethodDefinition.NetUserChangePassword(Environment.MachineName, accountName, oldPassword, newPassword);
                    Marshal.ThrowExceptionForHR(NativeMethodDefinition.ToHResult(status));
                    return true;
                }
                finally
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(oldPassword);
                    Marshal.ZeroFreeGlobalAllocUnicode(newPassword);
                }
            }, "UpdateAccountPassword");
        }

        /// <summary>
        /// Moves the profile folder of an account and points its profile entry at the new place.
        /// </summary>
        /// <returns>The outcome, and the location the profile was at before.</returns>
        public static NativeOperationResult<(ProfileMoveResult, string)> MoveAccountProfileLocation(string accountName, SecureString secret, string newProfileDirectory)
        {
            return NativeMethods.SafeUse(
                () =>
                {
                    // Without a SID the registry key stays null, and the null-conditional read
                    // below turns that into ProfileNotFound with a null location.
                    var sid = GetAccountSidString(accountName);
                    using (var profileKey = sid.IsSuccess ? Registry.LocalMachine.OpenSubKey(ProfileListKey + sid.Value, writable: true) : null)
                    {
                        var currentDirectory = profileKey?.GetValue("ProfileImagePath") as string;
                        if (string.IsNullOrEmpty(currentDirectory))
                        {
                            return (ProfileMoveResult.ProfileNotFound, currentDirectory);
                        }

                        if (string.Equals(Path.GetFullPath(currentDirectory), Path.GetFullPath(newProfileDirectory), StringComparison.OrdinalIgnoreCase))
                        {
                            return (ProfileMoveResult.AlreadyMoved, currentDirectory);
                        }

                        try
                        {
                            // Directory.Move throws IOException when the target already exists or
                            // lies on another volume. The registry is then left unchanged and the
                            // result is MoveFailed.
                            Directory.Move(currentDirectory, newProfileDirectory);
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        {
                            return (ProfileMoveResult.MoveFailed, currentDirectory);
                        }

                        try
                        {
                            // Written as REG_EXPAND_SZ, the kind ProfileImagePath uses, so
                            // environment variables placed in the path keep expanding.
                            profileKey.SetValue("ProfileImagePath", newProfileDirectory, RegistryValueKind.ExpandString);
                            return (ProfileMoveResult.Moved, currentDirectory);
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
                        {
                            try
                            {
                                // When the registry cannot be updated, the folder is moved back so
                                // folder and entry agree again. If that move also fails, the
                                // folder sits at the new place while the entry still names the old
                                // one, reported as BrokenProfile; every outcome returns the old
                                // location.
                                Directory.Move(newProfileDirectory, currentDirectory);
                                return (ProfileMoveResult.MoveFailedAndReverted, currentDirectory);
                            }
                            catch (Exception revertEx) when (revertEx is IOException || revertEx is UnauthorizedAccessException)
                            {
                                return (ProfileMoveResult.BrokenProfile, currentDirectory);
                            }
                        }
                    }
                },
                "MoveAccountProfileLocation");
        }

        /// <summary>
        /// Logs the account on and makes the current thread impersonate it, with its profile
        /// loaded when asked.
        /// </summary>
        public static NativeOperationResult<SafeImpersonationContext> StartImpersonatingAccount(string accountName, SecureString secret, bool loadUserProfile)
        {
            return NativeMethods.SafeUse(
                () =>
                {
                    SafeAccessTokenHandle token;
                    // The plain-text copy is needed only for LogonUser and is zeroed right after
                    // it, before any profile work starts.
                    var password = Marshal.SecureStringToGlobalAllocUnicode(secret);
                    try
                    {
                        // The domain "." restricts the logon to the local account database. The
                        // interactive logon yields a token that can be used both for loading the
                        // profile and for impersonation.
                        if (!NativeMethodDefinition.LogonUser(accountName, ".", password, NativeMethodDefinition.LOGON32_LOGON_INTERACTIVE, NativeMethodDefinition.LOGON32_PROVIDER_DEFAULT, out token))
                        {
                            Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                        }
                    }
                    finally
                    {
                        Marshal.ZeroFreeGlobalAllocUnicode(password);
                    }

                    var profile = IntPtr.Zero;
                    if (loadUserProfile)
                    {
                        // dwSize must hold the structure's size, and PI_NOUI keeps profile loading
                        // from showing any dialog.
                        var profileInfo = new NativeMethodDefinition.PROFILEINFO
                        {
                            dwSize = Marshal.SizeOf(typeof(NativeMethodDefinition.PROFILEINFO)),
                            dwFlags = NativeMethodDefinition.PI_NOUI,
                            lpUserName = accountName,
                        };
                        if (!NativeMethodDefinition.LoadUserProfile(token, ref profileInfo))
                        {
                            // The error is captured before token.Dispose, whose own native call
                            // could overwrite the thread's last Win32 error.
                            var status = Marshal.GetHRForLastWin32Error();
                            token.Dispose();
                            Marshal.ThrowExceptionForHR(status);
                        }

                        // hProfile is the loaded profile's registry handle; it stays IntPtr.Zero
                        // when loadUserProfile is false.
                        profile = profileInfo.hProfile;
                    }

                    // From here on the context owns both the token and the profile handle. A
                    // failed impersonation therefore disposes the context rather than the token
                    // alone.
                    var context = new SafeImpersonationContext(token, profile);
                    if (!NativeMethodDefinition.ImpersonateLoggedOnUser(token))
                    {
                        var status = Marshal.GetHRForLastWin32Error();
                        context.Dispose();
                        Marshal.ThrowExceptionForHR(status);
                    }

                    // The caller owns the returned context and disposes it when done, as
                    // CheckSandboxIntegrity does with its using block.
                    return context;
                },
                "StartImpersonatingAccount");
        }
    }
}
