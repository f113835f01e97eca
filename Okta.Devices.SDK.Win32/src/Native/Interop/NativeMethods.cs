/*
 * Reads the OS version as major.minor.build from ntdll's RtlGetVersion, falling back to
 * Environment.OSVersion when that call returns a nonzero status. It then appends the update build
 * revision from the registry when that value is stored as an integer.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace Okta.Devices.SDK.Win32.Native.Interop
{
    [SuppressUnmanagedCodeSecurity]
    internal static class NativeMethods
    {
        /// <summary>
        /// Sequential Unicode layout with CSDVersion inlined as 128 characters mirrors the native
        /// structure, so Marshal.SizeOf gives the size the native call expects in
        /// OSVersionInfoSize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct OsVersionInfoEx
        {
            internal int OSVersionInfoSize;
            internal int MajorVersion;
            internal int MinorVersion;
            internal int BuildNumber;
            internal int PlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            internal string CSDVersion;
            internal ushort ServicePackMajor;
            internal ushort ServicePackMinor;
            internal short SuiteMask;
            internal byte ProductType;
            internal byte Reserved;
        }

        [DllImport("ntdll.dll", SetLastError =true, CharSet = CharSet.Unicode)]
        internal static extern Int32 RtlGetVersion(ref OsVersionInfoEx versionInfo);

        internal static string GetNativeOsVersion()
        {
            // The size field must be set before the call so the native side knows which structure
            // variant it received.
            var versionInfo = new OsVersionInfoEx { OSVersionInfoSize = Marshal.SizeOf(typeof(OsVersionInfoEx)) };
            var version = new StringBuilder();
            if (NativeMethods.RtlGetVersion(ref versionInfo) == 0)
            {
                version.AppendFormat(CultureInfo.InvariantCulture, "{0}.{1}.{2}", versionInfo.MajorVersion, versionInfo.MinorVersion, versionInfo.BuildNumber);
            }
            else
            {
                version.AppendFormat(CultureInfo.InvariantCulture, "{0}.{1}.{2}", Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor, Environment.OSVersion.Version.Build);
            }

            // Append the update build revision (UBR)
            using (var windowsNtKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                var ubrValue = windowsNtKey.GetValue("UBR");

                // A missing or non-integer UBR value leaves the three-part form; e.g. major 10,
                // minor 0, build 19045 with UBR 1234 becomes 10.0.19045.1234.
                if (ubrValue is int numericValue)
                {
                    version.AppendFormat(CultureInfo.InvariantCulture, ".{0}", numericValue);
                }
            }

            return version.ToString();
        }
    }
}
