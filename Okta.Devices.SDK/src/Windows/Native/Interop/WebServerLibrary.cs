using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// This class encapsulates the TCP connection table of iphlpapi.dll, for finding which process
    /// is connected to the loopback server.
    /// </summary>
    /// <remarks>
    /// IP Helper Reference:
    /// https://learn.microsoft.com/en-us/windows/win32/api/iphlpapi/nf-iphlpapi-gettcptable2
    /// </remarks>
    internal static class WebServerLibrary
    {
        private const int ErrorInsufficientBuffer = 122;
        private const uint ProcessQueryLimitedInformation = 0x1000;

        /// <summary>
        /// HRESULT_FROM_WIN32(ERROR_NOT_FOUND): the caller's end of a connection is not in the
        /// table, so it is not a connection from this machine.
        /// </summary>
        private const int NotFound = unchecked((int)0x80070490);

        /// <summary>
        /// Lists the connections accepted on the given local port. Each one is joined with the
        /// connection at its other end (the caller's, local port = our remote port) and with the
        /// image of the process owning that end.
        /// </summary>
        /// <param name="port">The port the server listens on.</param>
        /// <returns>The status of the table query and the connections.</returns>
        public static NativeOperationResult<List<TcpConnectionMapping>> CheckConnectionStatus(ushort port)
        {
            return NativeMethods.SafeUse(
                () =>
                {
                    var rows = GetTcpTable();
                    var connections = new List<TcpConnectionMapping>();
                    foreach (var inbound in rows)
                    {
                        if (GetPort(inbound.dwLocalPort) != port || inbound.dwState == (uint)TcpConnectionState.Listen)
                        {
                            continue;
                        }

                        var remotePort = GetPort(inbound.dwRemotePort);
                        var index = rows.FindIndex(row => GetPort(row.dwLocalPort) == remotePort && GetPort(row.dwRemotePort) == port &&
                                                          row.dwLocalAddr == inbound.dwRemoteAddr && row.dwRemoteAddr == inbound.dwLocalAddr);
                        var outbound = index >= 0 ? rows[index] : default(MIB_TCPROW2);
                        string imagePath = null;
                        var status = index >= 0 ? GetProcessImagePath(outbound.dwOwningPid, out imagePath) : NotFound;

                        connections.Add(new TcpConnectionMapping(
                            remotePort,
                            inbound.dwRemoteAddr,
                            inbound.dwLocalAddr,
                            (TcpConnectionState)outbound.dwState,
                            (TcpConnectionState)inbound.dwState,
                            (TcpConnectionOffloadingState)outbound.dwOffloadState,
                            (TcpConnectionOffloadingState)inbound.dwOffloadState,
                            outbound.dwOwningPid,
                            unchecked((uint)status),
                            imagePath));
                    }

                    return connections;
                },
                nameof(CheckConnectionStatus));
        }

        /// <summary>
        /// Ports are stored in network byte order in the low 16 bits.
        /// </summary>
        private static uint GetPort(uint port)
        {
            return ((port & 0xFF) << 8) | ((port >> 8) & 0xFF);
        }

        private static List<MIB_TCPROW2> GetTcpTable()
        {
            var size = 0;
            var status = GetTcpTable2(IntPtr.Zero, ref size, false);
            while (status == ErrorInsufficientBuffer)
            {
                var table = Marshal.AllocHGlobal(size);
                try
                {
                    status = GetTcpTable2(table, ref size, false);
                    if (status == ErrorCode.SUCCESS)
                    {
                        // MIB_TCPTABLE2: a DWORD count, then the rows.
                        var count = Marshal.ReadInt32(table);
                        var rowSize = Marshal.SizeOf(typeof(MIB_TCPROW2));
                        var rows = new List<MIB_TCPROW2>(count);
                        for (var i = 0; i < count; i++)
                        {
                            rows.Add((MIB_TCPROW2)Marshal.PtrToStructure(table + sizeof(int) + (i * rowSize), typeof(MIB_TCPROW2)));
                        }

                        return rows;
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(table);
                }
            }

            // The table may grow between the two calls; any other status is a failure.
            Marshal.ThrowExceptionForHR(unchecked((int)0x80070000 | status));
            return new List<MIB_TCPROW2>();
        }

        private static int GetProcessImagePath(uint processId, out string imagePath)
        {
            imagePath = null;
            var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
            if (process == IntPtr.Zero)
            {
                return Marshal.GetHRForLastWin32Error();
            }

            try
            {
                var buffer = new StringBuilder(1024);
                var length = buffer.Capacity;
                if (!QueryFullProcessImageName(process, 0, buffer, ref length))
                {
                    return Marshal.GetHRForLastWin32Error();
                }

                imagePath = buffer.ToString();
                return ErrorCode.SUCCESS;
            }
            finally
            {
                CloseHandle(process);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCPROW2
        {
            public uint dwState;
            public uint dwLocalAddr;
            public uint dwLocalPort;
            public uint dwRemoteAddr;
            public uint dwRemotePort;
            public uint dwOwningPid;
            public uint dwOffloadState;
        }

        [DllImport("iphlpapi.dll")]
        private static extern int GetTcpTable2(IntPtr tcpTable, ref int size, [MarshalAs(UnmanagedType.Bool)] bool order);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint desiredAccess, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, uint processId);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder exeName, ref int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
