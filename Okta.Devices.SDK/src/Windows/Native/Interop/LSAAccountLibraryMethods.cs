using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// Account and SID lookups of advapi32.dll.
    /// </summary>
    /// <remarks>
    /// References:
    /// LookupAccountNameW: https://learn.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-lookupaccountnamew
    /// ConvertSidToStringSidW: https://learn.microsoft.com/en-us/windows/win32/api/sddl/nf-sddl-convertsidtostringsidw
    /// </remarks>
    internal static class LSAAccountLibraryMethods
    {
        /// <summary>
        /// Room for a domain name (DNS names are at most 255 characters).
        /// </summary>
        private const int DomainNameLength = 256;

        /// <summary>
        /// Looks up the SID of an account into a buffer of size bytes. With a null buffer it only
        /// writes the required size back through size.
        /// </summary>
        /// <param name="accountName">The account name; null stands for the current user.</param>
        /// <param name="sid">The buffer, or IntPtr.Zero to ask for the size.</param>
        /// <param name="size">The size of the buffer; on return the size of the SID.</param>
        /// <returns>The status as an HRESULT.</returns>
        public static int AccountNameToSid(string accountName, IntPtr sid, ref uint size)
        {
            if (accountName == null)
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    accountName = identity.Name;
                }
            }

            var domain = new StringBuilder(DomainNameLength);
            var domainLength = (uint)domain.Capacity;
            return LookupAccountName(null, accountName, sid, ref size, domain, ref domainLength, out _)
                ? ErrorCode.SUCCESS
                : Marshal.GetHRForLastWin32Error();
        }

        /// <inheritdoc cref="AccountNameToSid(string, IntPtr, ref uint)"/>
        public static int AccountNameToSid(string accountName, SafeHandle sid, ref uint size)
        {
            var added = false;
            sid.DangerousAddRef(ref added);
            try
            {
                return AccountNameToSid(accountName, sid.DangerousGetHandle(), ref size);
            }
            finally
            {
                if (added)
                {
                    sid.DangerousRelease();
                }
            }
        }

        /// <summary>
        /// Converts a binary SID to its string form, e.g. "S-1-5-21-...".
        /// </summary>
        public static string SidToSidString(byte[] sid)
        {
            if (!ConvertSidToStringSid(sid, out var sidString))
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }

            return TakeLocalString(sidString);
        }

        /// <summary>
        /// Gets the string SID of the user of a token.
        /// </summary>
        public static string GetSidFromToken(SafeAccessTokenHandle token)
        {
            GetTokenInformation(token, NativeMethodDefinition.TokenUser, IntPtr.Zero, 0, out var size);
            var tokenUser = Marshal.AllocHGlobal(size);
            try
            {
                if (!GetTokenInformation(token, NativeMethodDefinition.TokenUser, tokenUser, size, out size))
                {
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                }

                // TOKEN_USER starts with SID_AND_ATTRIBUTES, whose first member is the SID pointer.
                if (!ConvertSidToStringSid(Marshal.ReadIntPtr(tokenUser), out var sidString))
                {
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                }

                return TakeLocalString(sidString);
            }
            finally
            {
                Marshal.FreeHGlobal(tokenUser);
            }
        }

        /// <summary>
        /// Gets the string SID of an account. A null name looks up the computer's own name, which
        /// gives the machine SID.
        /// </summary>
        public static string GetUserSidString(string userName)
        {
            var accountName = userName ?? Environment.MachineName;
            uint size = 0;
            AccountNameToSid(accountName, IntPtr.Zero, ref size);
            var sid = Marshal.AllocHGlobal((int)size);
            try
            {
                Marshal.ThrowExceptionForHR(AccountNameToSid(accountName, sid, ref size));
                var sidBytes = new byte[size];
                Marshal.Copy(sid, sidBytes, 0, (int)size);
                return SidToSidString(sidBytes);
            }
            finally
            {
                Marshal.FreeHGlobal(sid);
            }
        }

        private static string TakeLocalString(IntPtr value)
        {
            try
            {
                return Marshal.PtrToStringUni(value);
            }
            finally
            {
                LocalFree(value);
            }
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LookupAccountNameW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool LookupAccountName(string systemName, string accountName, IntPtr sid, ref uint sidSize, StringBuilder referencedDomainName, ref uint referencedDomainNameSize, out int use);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "ConvertSidToStringSidW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ConvertSidToStringSid(byte[] sid, out IntPtr stringSid);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "ConvertSidToStringSidW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ConvertSidToStringSid(IntPtr sid, out IntPtr stringSid);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetTokenInformation(SafeAccessTokenHandle token, int tokenInformationClass, IntPtr tokenInformation, int tokenInformationLength, out int returnLength);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr memory);
    }
}
