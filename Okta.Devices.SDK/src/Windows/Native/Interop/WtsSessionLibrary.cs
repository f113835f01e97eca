using System;
using System.Runtime.InteropServices;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// This class encapsulates the session queries of wtsapi32.dll for the session of the
    /// current process.
    /// </summary>
    /// <remarks>
    /// Remote Desktop Services Reference:
    /// https://learn.microsoft.com/en-us/windows/win32/api/wtsapi32/
    /// </remarks>
    internal static class WtsSessionLibrary
    {
        private const int CurrentSession = -1;

        /// <summary>
        /// WTS_INFO_CLASS values.
        /// </summary>
        private const int WTSConnectState = 8;
        private const int WTSClientProtocolType = 16;

        /// <summary>
        /// WTS_CONNECTSTATE_CLASS.WTSActive.
        /// </summary>
        private const int WTSActive = 0;

        /// <summary>
        /// Client protocol of the console session; 1 (ICA) and 2 (RDP) are remote.
        /// </summary>
        private const short ConsoleProtocol = 0;

        private static readonly IntPtr CurrentServerHandle = IntPtr.Zero;

        /// <summary>
        /// Checks whether the current session is a remote one.
        /// </summary>
        /// <returns>True when the session's client connects over a remote protocol.</returns>
        public static NativeOperationResult<bool> IsRemoteSession()
        {
            return NativeMethods.SafeUse(
                () => QuerySessionInformation(WTSClientProtocolType, Marshal.ReadInt16) != ConsoleProtocol,
                nameof(IsRemoteSession));
        }

        /// <summary>
        /// Checks whether the current session is the local console session and active.
        /// </summary>
        /// <returns>True for a local session that is connected and on the screen.</returns>
        public static NativeOperationResult<bool> IsActiveLocalSession()
        {
            return NativeMethods.SafeUse(
                () => QuerySessionInformation(WTSClientProtocolType, Marshal.ReadInt16) == ConsoleProtocol &&
                      QuerySessionInformation(WTSConnectState, Marshal.ReadInt32) == WTSActive,
                nameof(IsActiveLocalSession));
        }

        private static T QuerySessionInformation<T>(int infoClass, Func<IntPtr, T> read)
        {
            if (!WTSQuerySessionInformation(CurrentServerHandle, CurrentSession, infoClass, out var buffer, out _))
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }

            try
            {
                return read(buffer);
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
        }

        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);
    }
}
