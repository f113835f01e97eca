/*
 * Collects Windows device attributes for the device information interface, mostly through WMI
 * queries, the registry, BitLocker status and Platform Crypto Provider checks. Process-wide values
 * (OS version, computer system data, admin rights, system-drive encryption) sit in static Lazy
 * fields computed once. Device name, SID, hardware hash, serial number, UDID and secure hardware
 * presence come from per-instance Lazy delegates, which a derived class can replace through the
 * protected constructor. Screen lock type and disk encryption type are recomputed on every read.
 * The WMI helpers report ManagementException and COMException as warnings and return null instead
 * of throwing.
 */
using Microsoft.Win32;
using Okta.Devices.SDK.Authenticator.Entities;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Signals;
using Okta.Devices.SDK.Windows.Native;
using Okta.Devices.SDK.Windows.Native.Interop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Okta.Devices.SDK.Win32
{
    public class Win32DeviceInformation : IDeviceInformation
    {
        /// <summary>
        /// Shared by all instances; each is computed on first read, and with Lazy's default
        /// thread-safety mode a thrown exception is cached and rethrown on later reads.
        /// </summary>
        private static readonly Lazy<string> LazyOsVersion = new Lazy<string>(Win32.Native.Interop.NativeMethods.GetNativeOsVersion);
        private static readonly Lazy<(string manufacturer, string model, string domain)> LazyComputerSystemInfo =
            new Lazy<(string manufacturer, string model, string domain)>(GetComputerSystemProperties);
        private static readonly Lazy<bool> LazyRootPriviledges = new Lazy<bool>(IsAdministrator);
        private static readonly Lazy<bool> LazyDiskEncrypted =
            new Lazy<bool>(() => IsDiskEncrypted(Path.GetPathRoot(Environment.SystemDirectory)));
        /// <summary>
        /// An all-F UUID is treated like a missing one, so GetUDID falls back to the disk serial
        /// number.
        /// </summary>
        private const string InvalidGuid = "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF";

        private readonly Lazy<string> lazyDeviceName;
        private readonly Lazy<string> lazySecurityIdentifier;
        private readonly Lazy<bool> lazySecureHardwarePresent;
        private readonly Lazy<string> lazySerialNumber;
        private readonly Lazy<string> LazyUdid;
        private readonly Lazy<string> lazyHardwareKeyHash;

        public Win32DeviceInformation()
            : this(
                deviceNamePopulator: () => Environment.MachineName,
                sidPopulator: GetSecurityIdentifier,
                hardwareHashPopulator: GetHardwareHash,
                serialNumberPopulator: () => GetManagementObjectProperty("Win32_Bios", "SerialNumber"),
                udidPopulator: GetUDID,
                hardwarePresentCheck: GetIsSecureHardwarePresent)
        {
        }

        /// <summary>
        /// Each delegate runs at most once, on the first read of its property, so a delegate that
        /// returns null makes that property null for the instance's lifetime.
        /// </summary>
        protected Win32DeviceInformation(Func<string> deviceNamePopulator, Func<string> sidPopulator,
            Func<string> hardwareHashPopulator, Func<string> serialNumberPopulator,
            Func<string> udidPopulator, Func<bool> hardwarePresentCheck)
        {
            lazyDeviceName = new Lazy<string>(deviceNamePopulator);
            lazySecurityIdentifier = new Lazy<string>(sidPopulator);
            lazyHardwareKeyHash = new Lazy<string>(hardwareHashPopulator);
            lazySerialNumber = new Lazy<string>(serialNumberPopulator);
            LazyUdid = new Lazy<string>(udidPopulator);
            lazySecureHardwarePresent = new Lazy<bool>(hardwarePresentCheck);
        }

        public string DeviceName => lazyDeviceName.Value;

        public OktaDevicePlatform Platform => OktaDevicePlatform.Windows;

        public string OsVersion => LazyOsVersion.Value;

        public string Manufacturer => LazyComputerSystemInfo.Value.manufacturer;

        public string Model => LazyComputerSystemInfo.Value.model;

        public string SerialNumber => lazySerialNumber.Value;

        public string Udid => LazyUdid.Value;

        public string Imei => null;

        public string Meid => null;

        public string Sid => lazySecurityIdentifier.Value;

        public string HardwareKeyHash => lazyHardwareKeyHash.Value;

        public string Domain => LazyComputerSystemInfo.Value.domain;

        public bool RootPrivileges => LazyRootPriviledges.Value;

        /// <summary>
        /// Cached per process and limited to the system drive, unlike DiskEncryptionType, which
        /// queries the fixed drives on each read.
        /// </summary>
        public bool FullDiskEncryption => LazyDiskEncrypted.Value;

        /// <summary>
        /// Not cached, so each read queries Windows Hello again; derived classes may override it.
        /// </summary>
        public virtual ScreenLockType ScreenLockType => GetScreenLockType();

        public DiskEncryptionType DiskEncryptionType => GetDiskEncryptionType();

        public bool SecureHardwarePresent => lazySecureHardwarePresent.Value;

        /// <summary>
        /// Any of the three values can be null when WMI lacks the property, and obj itself is null
        /// when the query fails or finds nothing, in which case all three are null.
        /// </summary>
        private static (string Manufacturer, string Model, string Domain) GetComputerSystemProperties()
        {
            // GetManagementObject returns the first Win32_ComputerSystem instance or null; the
            // using declaration disposes it once the three properties are read.
            using var obj = GetManagementObject("Win32_ComputerSystem", @"ROOT\CIMV2");

            return (
                (string)obj?["Manufacturer"],
                (string)obj?["Model"],
                (string)obj?["Domain"]);
        }

        private static string GetUDID()
        {
            var udid = GetManagementObjectProperty("Win32_ComputerSystemProduct", "UUID");
            // Null, empty or all-F UUIDs fall through to the SerialNumber of the first
            // Win32_DiskDrive instance, which can itself be null.
            if (!string.IsNullOrEmpty(udid) &&
                !udid.Equals(InvalidGuid, StringComparison.OrdinalIgnoreCase))
            {
                return udid;
            }

            return GetManagementObjectProperty("Win32_DiskDrive", "SerialNumber");
        }

        private static string GetSecurityIdentifier()
        {
            // Returns the machine SID, whereas the roaming virtual desktop subclass substitutes
            // one from the current user.
            return AccountLibrary.GetMachineSidString().CheckedWithWarning();
        }

        /// <summary>
        /// Returns false unless Windows Hello is confirmed configured, so a null or false check
        /// result both count as not protected. When it is configured, the result is true unless
        /// auto-logon is enabled for the current user name.
        /// </summary>
        private static bool CheckCurrentUserLoginIsPasswordProtected()
        {
            var isWindowsHelloConfigured = WindowsHelloCredentialManager.CheckIsWindowsHelloConfigured();
            if (isWindowsHelloConfigured != true)
            {
                return false;
            }

            // Value is always true at this point, so IsAutoLogonEnabledForUser skips its early
            // true return and requires a stored AutoAdminLogon password.
            return !IsAutoLogonEnabledForUser(Environment.UserName, isWindowsHelloConfigured.Value);
        }

        /// <summary>
        /// Returns true only when Winlogon's DefaultUserName equals username ignoring case, and
        /// either isPasswordProtected is false or AutoAdminLogon is the string 1 with a non-empty
        /// string DefaultPassword. E.g. DefaultUserName user1 with AutoAdminLogon 1 and an empty
        /// DefaultPassword gives false.
        /// </summary>
        private static bool IsAutoLogonEnabledForUser(string username, bool isPasswordProtected)
        {
            using var winlogonKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Winlogon");

            if (winlogonKey.GetValue("DefaultUserName") is string defaultUserName &&
                defaultUserName.Equals(username, StringComparison.OrdinalIgnoreCase))
            {
                if (!isPasswordProtected)
                {
                    return true;
                }

                if (winlogonKey.GetValue("AutoAdminLogon") is string autoLoginValue &&
                    autoLoginValue.Equals("1", StringComparison.OrdinalIgnoreCase) &&
                    winlogonKey.GetValue("DefaultPassword") is string defaultPassword)
                {
                    return !string.IsNullOrEmpty(defaultPassword);
                }
                else
                {
                    return false;
                }
            }

            return false;
        }

        private static bool IsAdministrator()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);

                // Checks the current process identity for membership in the built-in
                // Administrators role; LazyRootPriviledges caches the result for the process.
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        private static bool IsDiskEncrypted(string driveName)
        {
            var status = SignalsCollectorLib.GetBitLockerStatus(driveName).CheckedWithWarning();
            OktaAuthenticator.Logger.WriteInfoEx($"IsDiscEncrypted - BitLockerStatus for {driveName} is {status}");

            // Only these two statuses count as encrypted; any other status yields false.
            return status == BitLockerStatus.FullyEncrypted || status == BitLockerStatus.UsedSpaceOnlyEncrypted;
        }

        /// <summary>
        /// Reports Biometric only when Windows Hello is confirmed configured; null or false
        /// give None.
        /// </summary>
        private static ScreenLockType GetScreenLockType()
        {
            var isWindowsHelloConfigured = WindowsHelloCredentialManager.CheckIsWindowsHelloConfigured();

            return isWindowsHelloConfigured.HasValue && isWindowsHelloConfigured.Value
                ? ScreenLockType.Biometric
                : ScreenLockType.None;
        }

        /// <summary>
        /// Returns None when the system drive is not encrypted, SystemVolume when it is but another
        /// fixed drive is not, and AllInternalVolumes otherwise. Each drive's BitLocker status is
        /// read fresh on every call.
        /// </summary>
        private static DiskEncryptionType GetDiskEncryptionType()
        {
            var allFixedDrives = GetLocalFixedDrives();
            var systemDrive = Path.GetPathRoot(Environment.SystemDirectory);

            OktaAuthenticator.Logger.WriteInfoEx("GetDiskEncryptionType- System drive: " + systemDrive);

            if (!IsDiskEncrypted(systemDrive))
            {
                OktaAuthenticator.Logger.WriteInfoEx("GetDiskEncryptionType- System drive is not encrypted");

                return DiskEncryptionType.None;
            }

            // One unencrypted non-system fixed drive downgrades the result to
            // SystemVolume; all encrypted, or no other drives, gives AllInternalVolumes.
            foreach (var drive in allFixedDrives)
            {
                if (!systemDrive.Equals(drive, StringComparison.OrdinalIgnoreCase) &&
                    !IsDiskEncrypted(drive))
                {
                    OktaAuthenticator.Logger.WriteInfoEx("Only system drive was encrypted");
                    return DiskEncryptionType.SystemVolume;
                }
            }

            return DiskEncryptionType.AllInternalVolumes;
        }

        /// <summary>
        /// Returns the DeviceIDs of local fixed logical disks that have at least one associated
        /// partition. A failed first query returns an empty set, and the set drops duplicate IDs.
        /// </summary>
        private static HashSet<string> GetLocalFixedDrives()
        {
            var fixedDriveNames = new HashSet<string>();

            var fullQuery = "SELECT * FROM Win32_LogicalDisk WHERE DriveType=3"; // 3 is Local Fixed Disk.

            ManagementObjectCollection rootCollection = null;

            try
            {
                // A failed query returns null here, which yields no drives.
                rootCollection = GetManagementObjectCollection(fullQuery);

                if (rootCollection == null)
                {
                    return fixedDriveNames;
                }

                foreach (ManagementObject rootObject in rootCollection)
                {
                    // E.g. DeviceID D: gives ASSOCIATORS OF {Win32_LogicalDisk.DeviceID="D:"}
                    // WHERE AssocClass = Win32_LogicalDiskToPartition, which lists the partitions
                    // backing that disk.
                    fullQuery = "ASSOCIATORS OF {Win32_LogicalDisk.DeviceID=\"" + (rootObject["DeviceID"]?.ToString()) + "\"}" +
                        "  WHERE AssocClass = Win32_LogicalDiskToPartition";

                    using var associatedCollection = GetManagementObjectCollection(fullQuery);

                    // A null collection from a failed query, or zero partitions, leaves the disk
                    // out.
                    if (associatedCollection?.Count > 0)
                    {
                        fixedDriveNames.Add(rootObject["DeviceID"].ToString());
                    }

                    rootObject?.Dispose();
                }

                OktaAuthenticator.Logger.WriteInfoEx($"Win32_LogicalDisk - Get local fixed type logical disk {string.Join(",", fixedDriveNames)}");

                return fixedDriveNames;
            }
            finally
            {
                // The outer collection is disposed on every exit path, including the early empty
                // return.
                rootCollection?.Dispose();
            }
        }

        private static string GetHardwareHash()
        {
            // Treats the Platform Crypto Provider as present only when the support check returns
            // SUCCESS; otherwise no hash is read and null is returned.
            bool isTPMPresent = CryptoLibrary.CheckIsKeyProviderSupported("Microsoft Platform Crypto Provider") == ErrorCode.SUCCESS;
            if (isTPMPresent)
            {                
                return TpmLibrary.GetHardwareKeyHash().Unchecked();
            }
            else
            {
                return null;
            }
        }

        private static bool GetIsSecureHardwarePresent()
        {
            // True only when the provider reports a hardware implementation for user-level keys
            // (isMachineKey false); any other type gives false.
            return CryptoLibrary.GetKeyProviderImplementationType("Microsoft Platform Crypto Provider", isMachineKey: false).CheckedWithWarning() == KeyProviderImplementationTypes.KeyProviderTypeHardware;
        }

        /// <summary>
        /// Reads one property from the first instance of className in ROOT\CIMV2 and casts it to
        /// string. WMI errors are reported and turn into null, and the object is disposed on every
        /// path.
        /// </summary>
        private static string GetManagementObjectProperty(string className, string objectName)
        {
            ManagementObject managementObject = null;

            try
            {
                managementObject = GetManagementObject(className);

                return (string)managementObject?[objectName];
            }
            catch (ManagementException mex)
            {
                ReportError("Win32DeviceInformation.GetManagementObjectProperty", className, objectName, mex);

                return null;
            }
            catch (COMException cex)
            {
                ReportError("Win32DeviceInformation.GetManagementObjectProperty", className, objectName, cex);

                return null;
            }
            finally
            {
                managementObject?.Dispose();
            }
        }

        /// <summary>
        /// Returns only the first instance the query yields, or null when there are no instances or
        /// a WMI error occurs. The searcher and collection are disposed here; the caller owns the
        /// returned object, and both callers in this class dispose it.
        /// </summary>
        private static ManagementObject GetManagementObject(string managementPath, string scope = @"ROOT\CIMV2")
        {
            ManagementObjectCollection collection = null;
            ManagementObjectSearcher searcher = null;

            try
            {
                searcher = new ManagementObjectSearcher(scope, $"SELECT * from {managementPath}");

                collection = searcher.Get();

                var enumerator = collection.GetEnumerator();
                if (!enumerator.MoveNext())
                {
                    return null;
                }

                return enumerator.Current as ManagementObject;
            }
            catch (ManagementException mex)
            {
                ReportError("Win32DeviceInformation.GetManagementObject", scope, managementPath, mex);

                return null;
            }
            catch (COMException cex)
            {
                ReportError("Win32DeviceInformation.GetManagementObject", scope, managementPath, cex);

                return null;
            }
            finally
            {
                collection?.Dispose();
                searcher?.Dispose();
            }
        }

        /// <summary>
        /// Unlike GetManagementObject, returns the live collection for the caller to enumerate and
        /// dispose; only the searcher is disposed here, and errors give null.
        /// </summary>
        private static ManagementObjectCollection GetManagementObjectCollection(string fullQuery, string scope = @"ROOT\CIMV2")
        {
            ManagementObjectSearcher searcher = null;

            try
            {
                searcher = new ManagementObjectSearcher(scope, fullQuery);

                return searcher.Get();
            }
            catch (ManagementException mex)
            {
                ReportError("Win32DeviceInformation.GetManagementObjectCollection", scope, fullQuery, mex);

                return null;
            }
            catch (COMException cex)
            {
                ReportError("Win32DeviceInformation.GetManagementObjectCollection", scope, fullQuery, cex);

                return null;
            }
            finally
            {
                searcher?.Dispose();
            }
        }

        private static void ReportError(string component, string parent, string name, Exception ex)
        {
            // E.g. GetManagementObjectProperty passing Win32_Bios and SerialNumber yields "Failed
            // to collect device information from Win32_Bios\SerialNumber with" followed by the
            // exception message and HResult.
            var msg = $"Failed to collect device information from {parent}\\{name} with {ex.Message} {ex.HResult}";

            TelemetryExtensions.TryLogAndReportWarning(LogLevel.Warning, component, msg, ex);
        }
    }
}
