using System;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <remarks>
    /// References:
    /// Lsa Library Reference: https://docs.microsoft.com/en-us/windows/win32/secauthn/lsa-functions
    /// </remarks>
    internal class AccountLibrary
    {
        /// <summary>
        /// Caches the current user's SID string for the life of the process.
        /// </summary>
        private static string userSidStringValue = null;

        public static string CurrentUserSidString
        {
            get
            {
                // Unsynchronised lazy fill: two threads may both query the SID, and the last write
                // wins with the same value.
                if (userSidStringValue == null)
                {
                    // CheckedWithWarning is used here instead of Checked, so a failed lookup is
                    // reported as a warning.
                    userSidStringValue = GetCurrentUserSidString().CheckedWithWarning();
                }

                return userSidStringValue;
            }
        }

        public static NativeOperationResult<byte[]> GetCurrentUserSid()
        {
            // A null account name selects the current user.
            return GetAccountSid(null);
        }

        public static NativeOperationResult<byte[]> GetAccountSid(string accountName)
        {
            return NativeMethods.SafeUse((ref uint size) =>
            {
                // The first call only asks for the required size, which it writes back through
                // size; the second call fills a buffer of that size.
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

        public static NativeOperationResult<string> GetAccountSidString(string accountName)
        {
            return NativeMethods.SafeUse(() =>
            {
                var accSid = GetAccountSid(accountName);
                accSid.Throw();
                // The bytes are converted to a string so the heap handle wrapper is not kept.
                return LSAAccountLibraryMethods.SidToSidString(accSid.Value); // Take value and throw away safe handle wrapper
            }, "GetAccountSidString");
        }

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
        /// A null name is passed here too, the same argument that selects the current user in
        /// GetAccountSid.
        /// </summary>
        public static NativeOperationResult<string> GetMachineSidString()
        {
            return NativeMethods.SafeUse(() =>
                LSAAccountLibraryMethods.GetUserSidString(null)
            , "GetMachineSidString");
        }
    }
}
