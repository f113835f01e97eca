using System.Management;
using System.Runtime.InteropServices;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// Collects the BitLocker state of a volume from the BitLocker provider of WMI.
    /// </summary>
    /// <remarks>
    /// Win32_EncryptableVolume Reference:
    /// https://learn.microsoft.com/en-us/windows/win32/secprov/getconversionstatus-win32-encryptablevolume
    /// </remarks>
    internal static class SignalsCollectorLib
    {
        private const string BitLockerScope = @"ROOT\CIMV2\Security\MicrosoftVolumeEncryption";

        /// <summary>
        /// EncryptionFlags bit of a volume encrypted in data-only (used space only) mode.
        /// </summary>
        private const uint DataOnlyEncryption = 0x00000001;

        /// <summary>
        /// HRESULT_FROM_WIN32(ERROR_NOT_FOUND): the drive is not a BitLocker encryptable volume.
        /// </summary>
        private const int NotFound = unchecked((int)0x80070490);

        /// <summary>
        /// Gets the BitLocker conversion status of a drive.
        /// </summary>
        /// <param name="driveName">The drive, e.g. "C:" or "C:\".</param>
        /// <returns>The status of the query and the BitLocker status.</returns>
        public static NativeOperationResult<BitLockerStatus> GetBitLockerStatus(string driveName)
        {
            return NativeMethods.SafeUse(
                () =>
                {
                    var driveLetter = driveName.TrimEnd('\\');
                    using (var searcher = new ManagementObjectSearcher(BitLockerScope, $"SELECT * FROM Win32_EncryptableVolume WHERE DriveLetter='{driveLetter}'"))
                    using (var volumes = searcher.Get())
                    {
                        foreach (ManagementObject volume in volumes)
                        {
                            using (volume)
                            using (var status = volume.InvokeMethod("GetConversionStatus", null, null))
                            {
                                var returnValue = (uint)status["ReturnValue"];
                                if (returnValue != 0)
                                {
                                    Marshal.ThrowExceptionForHR(unchecked((int)returnValue));
                                }

                                var conversionStatus = (BitLockerStatus)(uint)status["ConversionStatus"];
                                return conversionStatus == BitLockerStatus.FullyEncrypted && ((uint)status["EncryptionFlags"] & DataOnlyEncryption) != 0
                                    ? BitLockerStatus.UsedSpaceOnlyEncrypted
                                    : conversionStatus;
                            }
                        }
                    }

                    Marshal.ThrowExceptionForHR(NotFound);
                    return BitLockerStatus.FullyDecrypted;
                },
                nameof(GetBitLockerStatus));
        }
    }
}
