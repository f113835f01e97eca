using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// Declarations of the account, logon, token and profile functions of advapi32.dll,
    /// netapi32.dll and userenv.dll.
    /// </summary>
    internal static class NativeMethodDefinition
    {
        internal const int LOGON32_LOGON_INTERACTIVE = 2;
        internal const int LOGON32_PROVIDER_DEFAULT = 0;
        internal const uint TOKEN_QUERY = 0x0008;
        internal const int TokenUser = 1;
        internal const uint PI_NOUI = 0x00000001;
        internal const uint USER_PRIV_USER = 1;
        internal const uint UF_SCRIPT = 0x0001;
        internal const uint UF_DONT_EXPIRE_PASSWD = 0x10000;
        internal const int NERR_Success = 0;
        internal const int NERR_UserNotFound = 2221;
        internal const int ERROR_PASSWORD_EXPIRED = 1330;
        internal const int ERROR_PASSWORD_MUST_CHANGE = 1907;

        /// <summary>
        /// Opens the token of the current thread, as the thread has it while it impersonates.
        /// </summary>
        /// <returns>The token, owned by the inner result.</returns>
        public static NativeOperationResult<SafeNativeOperationResult<SafeAccessTokenHandle>> OpenCurrentThreadToken()
        {
            return NativeMethods.SafeUse(
                () =>
                {
                    // The process' own identity opens the token, so an impersonated user without
                    // rights on its own token does not fail the call.
                    if (!OpenThreadToken(GetCurrentThread(), TOKEN_QUERY, true, out var token))
                    {
                        // The out handle is invalid on failure but still disposable, so it is
                        // released before the throw.
                        token.Dispose();
                        Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                    }

                    // Ownership of the token moves into the result, so it is not disposed here.
                    return new SafeNativeOperationResult<SafeAccessTokenHandle>(new NativeOperationResult<SafeAccessTokenHandle>(ErrorCode.SUCCESS, nameof(OpenThreadToken), token));
                },
                nameof(OpenCurrentThreadToken));
        }

        /// <summary>
        /// Turns a NET_API_STATUS or Win32 error code into an HRESULT.
        /// </summary>
        internal static int ToHResult(int win32Error)
        {
            // 0 stays success and negative values are taken as HRESULTs already. Positive codes
            // keep their low 16 bits, e.g. 1330 (0x532) becomes 0x80070532 and 2221 becomes
            // 0x800708AD.
            return win32Error <= 0 ? win32Error : unchecked((int)0x80070000 | (win32Error & 0xFFFF));
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct USER_INFO_1
        {
            public string usri1_name;
            /// <summary>
            /// A raw UTF-16 pointer that the caller allocates and frees. The struct does not own
            /// it.
            /// </summary>
            public IntPtr usri1_password;
            public uint usri1_password_age;
            public uint usri1_priv;
            public string usri1_home_dir;
            public string usri1_comment;
            /// <summary>
            /// A combination of the UF_ flags above, e.g. UF_SCRIPT | UF_DONT_EXPIRE_PASSWD.
            /// </summary>
            public uint usri1_flags;
            public string usri1_script_path;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct USER_INFO_1052
        {
            public string usri1052_profile;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct PROFILEINFO
        {
            /// <summary>
            /// Must be the marshalled size of this struct, or LoadUserProfile rejects it.
            /// </summary>
            public int dwSize;
            public uint dwFlags;
            public string lpUserName;
            public string lpProfilePath;
            public string lpDefaultPath;
            public string lpServerName;
            public string lpPolicyPath;
            /// <summary>
            /// Written by LoadUserProfile. Pass the same value to UnloadUserProfile.
            /// </summary>
            public IntPtr hProfile;
        }

        [DllImport("kernel32.dll")]
        internal static extern IntPtr GetCurrentThread();

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool OpenThreadToken(IntPtr thread, uint desiredAccess, [MarshalAs(UnmanagedType.Bool)] bool openAsSelf, out SafeAccessTokenHandle token);

        /// <summary>
        /// password is a UTF-16 pointer owned by the caller, so it never becomes a managed string
        /// here.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool LogonUser(string userName, string domain, IntPtr password, int logonType, int logonProvider, out SafeAccessTokenHandle token);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ImpersonateLoggedOnUser(SafeAccessTokenHandle token);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool RevertToSelf();

        [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool LoadUserProfile(SafeAccessTokenHandle token, ref PROFILEINFO profileInfo);

        [DllImport("userenv.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool UnloadUserProfile(SafeAccessTokenHandle token, IntPtr profile);

        [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool DeleteProfile(string sidString, string profilePath, string computerName);

        /// <summary>
        /// Netapi functions return NET_API_STATUS, with NERR_Success meaning success, and set no
        /// last error. The buffer returned must be freed with NetApiBufferFree.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetUserGetInfo(string serverName, string userName, int level, out IntPtr buffer);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetUserAdd(string serverName, int level, ref USER_INFO_1 buffer, out int parameterError);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetUserSetInfo(string serverName, string userName, int level, ref USER_INFO_1052 buffer, out int parameterError);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetUserDel(string serverName, string userName);

        /// <summary>
        /// Both passwords are UTF-16 pointers owned by the caller.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetUserChangePassword(string domainName, string userName, IntPtr oldPassword, IntPtr newPassword);

        [DllImport("netapi32.dll")]
        internal static extern int NetApiBufferFree(IntPtr buffer);
    }
}
