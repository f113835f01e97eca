/*
 * Queries the Windows Biometric Framework in winbio.dll for three things: whether biometrics are
 * enabled, which sensor types Windows Hello can use, and whether the current user has enrolled on
 * any of them. Each public method runs its work inside NativeMethods.SafeUse, and Check turns a
 * failing WinBio status into an exception there. EnumerateBiometricUnits lists the face,
 * fingerprint and iris units; GetSupportedSensorTypes and CheckAreBiometricsConfigured both build
 * on that list. The latter opens one system-pool session per unit and asks it for enrollments of
 * the user identified by the SID from AccountLibrary.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// This class encapsulates publicly accessible methods for biometrics operations with the WinBio.dll.
    /// </summary>
    /// <remarks>
    /// Windows Biometric Framework Reference:
    /// https://docs.microsoft.com/en-us/windows/win32/api/_biometrics/
    /// </remarks>
    internal class BiometricsLibrary
    {
        /// <summary>
        /// Pairs the enabled flag with the source of that setting, exactly as
        /// CheckAreBiometricsEnabled reads them from WinBio.
        /// </summary>
        public struct CheckBiometricsEnabledContext
        {
            public CheckBiometricsEnabledContext(bool enabled, WindowsBiometricSettingSource windowsBiometricSettingSource)
            {
                this.Enabled = enabled;
                this.WindowsBiometricSettingSource = windowsBiometricSettingSource;
            }

            public bool Enabled { get; }

            public WindowsBiometricSettingSource WindowsBiometricSettingSource { get; }
        }

        /// <summary>
        /// The sensor types Windows Hello signs in with.
        /// </summary>
        private const WindowsBiometricTypes HelloBiometricTypes = WindowsBiometricTypes.FacialFeatures | WindowsBiometricTypes.Fingerprint | WindowsBiometricTypes.Iris;

        /// <summary>
        /// Sessions open the shared system sensor pool with default flags, and identities are given
        /// as account SIDs.
        /// </summary>
        private const uint WINBIO_POOL_SYSTEM = 1;
        private const uint WINBIO_FLAG_DEFAULT = 0;
        private const uint WINBIO_ID_TYPE_SID = 3;

        /// <summary>
        /// WINBIO_E_UNKNOWN_ID: the identity has no enrollment on the unit.
        /// </summary>
        private const int WINBIO_E_UNKNOWN_ID = unchecked((int)0x80098003);

        /// <summary>
        /// WINBIO_DB_DEFAULT, the database argument the system pool takes.
        /// </summary>
        private static readonly IntPtr WINBIO_DB_DEFAULT = new IntPtr(1);

        /// <summary>
        /// Checks whether the Windows Biometric Framework is enabled, and where that setting comes from.
        /// </summary>
        /// <returns>Whether biometrics are enabled, with the source of the setting.</returns>
        public static NativeOperationResult<CheckBiometricsEnabledContext> CheckAreBiometricsEnabled()
        {
            return NativeMethods.SafeUse(
                () =>
                {
                    // The source arrives as a raw int and is cast unchanged, so
                    // WindowsBiometricSettingSource values have to equal the native ones.
                    WinBioGetEnabledSetting(out var enabled, out var source);
                    return new CheckBiometricsEnabledContext(enabled, (WindowsBiometricSettingSource)source);
                },
                nameof(CheckAreBiometricsEnabled));
        }

        /// <summary>
        /// Checks whether the current user has enrolled on any biometric sensor Windows Hello uses.
        /// </summary>
        /// <returns>True when at least one sensor holds an enrollment of the user.</returns>
        public static NativeOperationResult<bool> CheckAreBiometricsConfigured()
        {
            return NativeMethods.SafeUse(
                () =>
                {
                    var sid = AccountLibrary.GetCurrentUserSid().Checked();
                    // SidData is a fixed 68-byte inline array, so the SID is copied into its start
                    // and SidSize records how much is real. For example, a usual local account SID
                    // takes 28 bytes.
                    var identity = new WINBIO_IDENTITY { Type = WINBIO_ID_TYPE_SID, SidSize = (uint)sid.Length, SidData = new byte[68] };
                    Array.Copy(sid, identity.SidData, sid.Length);

                    // Units are checked one at a time, and the first unit holding an enrollment
                    // ends the search with true.
                    foreach (var unit in EnumerateBiometricUnits(HelloBiometricTypes))
                    {
                        // Each unit gets its own session on the system pool with the default
                        // database; no unit array is passed, so the session is not limited to one
                        // unit.
                        Check(WinBioOpenSession(unit.BiometricFactor, WINBIO_POOL_SYSTEM, WINBIO_FLAG_DEFAULT, IntPtr.Zero, UIntPtr.Zero, WINBIO_DB_DEFAULT, out var session));
                        try
                        {
                            var status = WinBioEnumEnrollments(session, unit.UnitId, ref identity, out var subFactors, out var subFactorCount);
                            // An unknown identity means this unit holds nothing for the user. The
                            // continue statement still runs the finally block, so the session is
                            // closed before the next unit.
                            if (status == WINBIO_E_UNKNOWN_ID)
                            {
                                continue;
                            }

                            Check(status);
                            WinBioFree(subFactors);
                            // A non-zero sub-factor count, for example one enrolled finger, proves
                            // enrollment. The count is a plain value, so freeing the array first
                            // does not affect it.
                            if (subFactorCount != UIntPtr.Zero)
                            {
                                return true;
                            }
                        }
                        finally
                        {
                            WinBioCloseSession(session);
                        }
                    }

                    // No units at all, or none with an enrollment for the SID, gives false.
                    return false;
                },
                nameof(CheckAreBiometricsConfigured));
        }

        /// <summary>
        /// Gets the types of the biometric sensors present that Windows Hello can use.
        /// </summary>
        /// <returns>The sensor types, None when there is no sensor.</returns>
        public static NativeOperationResult<WindowsBiometricTypes> GetSupportedSensorTypes()
        {
            return NativeMethods.SafeUse(
                () =>
                {
                    var types = WindowsBiometricTypes.None;
                    foreach (var unit in EnumerateBiometricUnits(HelloBiometricTypes))
                    {
                        // The native factor bits are cast directly and ORed, so repeated types
                        // collapse: two fingerprint units and one face camera give Fingerprint |
                        // FacialFeatures.
                        types |= (WindowsBiometricTypes)unit.BiometricFactor;
                    }

                    return types;
                },
                nameof(GetSupportedSensorTypes));
        }

        /// <summary>
        /// Returns managed copies of the unit schemas so the native array can be freed before the
        /// method returns. A failed enumeration throws through Check before anything is read.
        /// </summary>
        private static List<WINBIO_UNIT_SCHEMA> EnumerateBiometricUnits(WindowsBiometricTypes factors)
        {
            Check(WinBioEnumBiometricUnits((uint)factors, out var schemaArray, out var count));
            try
            {
                var units = new List<WINBIO_UNIT_SCHEMA>();
                var schemaSize = Marshal.SizeOf(typeof(WINBIO_UNIT_SCHEMA));
                // The native array holds the structures back to back, so entry i starts i *
                // schemaSize bytes in; for example, the third entry begins at 2 * schemaSize.
                for (var i = 0; i < (int)count; i++)
                {
                    units.Add((WINBIO_UNIT_SCHEMA)Marshal.PtrToStructure(schemaArray + (i * schemaSize), typeof(WINBIO_UNIT_SCHEMA)));
                }

                return units;
            }
            finally
            {
                WinBioFree(schemaArray);
            }
        }

        /// <summary>
        /// Throws only for statuses IsSuccessStatus rejects, passing the status through unchanged
        /// as the HRESULT.
        /// </summary>
        private static void Check(int status)
        {
            if (!NativeOperationResult.IsSuccessStatus(status))
            {
                Marshal.ThrowExceptionForHR(status);
            }
        }

        /// <summary>
        /// Mirrors the native unit schema field by field. Its five strings are inline 256-character
        /// arrays, so field order and sizes fix the stride EnumerateBiometricUnits walks by.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINBIO_UNIT_SCHEMA
        {
            public uint UnitId;
            public uint PoolType;
            public uint BiometricFactor;
            public uint SensorSubType;
            public uint Capabilities;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string DeviceInstanceId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Description;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Manufacturer;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Model;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string SerialNumber;
            public uint FirmwareMajorVersion;
            public uint FirmwareMinorVersion;
        }

        /// <summary>
        /// WINBIO_IDENTITY holding an account SID (SECURITY_MAX_SID_SIZE bytes of room).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINBIO_IDENTITY
        {
            public uint Type;
            public uint SidSize;
            /// <summary>
            /// SizeConst has to match the 68-byte array CheckAreBiometricsConfigured allocates, or
            /// marshalling the identity fails.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 68)]
            public byte[] SidData;
        }

        /// <summary>
        /// U1 marshals the one-byte BOOLEAN the function writes.
        /// </summary>
        [DllImport("winbio.dll")]
        private static extern void WinBioGetEnabledSetting([MarshalAs(UnmanagedType.U1)] out bool value, out int source);

        [DllImport("winbio.dll")]
        private static extern int WinBioEnumBiometricUnits(uint factor, out IntPtr unitSchemaArray, out UIntPtr unitCount);

        [DllImport("winbio.dll")]
        private static extern int WinBioOpenSession(uint factor, uint poolType, uint flags, IntPtr unitArray, UIntPtr unitCount, IntPtr databaseId, out uint sessionHandle);

        /// <summary>
        /// The identity is passed by reference so the native side reads the type, size and inline
        /// SID bytes directly.
        /// </summary>
        [DllImport("winbio.dll")]
        private static extern int WinBioEnumEnrollments(uint sessionHandle, uint unitId, ref WINBIO_IDENTITY identity, out IntPtr subFactorArray, out UIntPtr subFactorCount);

        [DllImport("winbio.dll")]
        private static extern int WinBioCloseSession(uint sessionHandle);

        [DllImport("winbio.dll")]
        private static extern int WinBioFree(IntPtr address);
    }
}
