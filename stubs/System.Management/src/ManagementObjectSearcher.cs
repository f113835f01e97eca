// Stands in for WMI's System.Management on machines without it (Mono has none). It answers the
// WMI queries of the service and the SDK from this machine's own facts.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Runs a WQL query in ROOT\CIMV2 against this machine: "SELECT * FROM class" with at most one
    /// "property=value" condition, and "ASSOCIATORS OF" a logical disk through
    /// Win32_LogicalDiskToPartition. A class it does not know gives an empty collection.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex SelectQuery = new Regex(
            @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*(['""]?)(.*?)\3)?\s*$",
            RegexOptions.IgnoreCase);

        private static readonly Regex AssociatorsQuery = new Regex(
            @"^\s*ASSOCIATORS\s+OF\s+\{(\w+)\.(\w+)\s*=\s*""(.*?)""\}\s+WHERE\s+AssocClass\s*=\s*(\w+)\s*$",
            RegexOptions.IgnoreCase);

        private readonly string scope;
        private readonly string query;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.scope = scope;
            this.query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var select = SelectQuery.Match(this.query ?? string.Empty);
            var associators = AssociatorsQuery.Match(this.query ?? string.Empty);
            if (!select.Success && !associators.Success)
            {
                throw new ManagementException("Invalid query");
            }

            var objects = new List<ManagementObject>();
            if (!string.Equals(this.scope?.TrimStart('\\', '.'), @"ROOT\CIMV2", StringComparison.OrdinalIgnoreCase))
            {
                return new ManagementObjectCollection(objects);
            }

            if (select.Success)
            {
                objects.AddRange(Instances(select.Groups[1].Value).Where(o => !select.Groups[2].Success ||
                    string.Equals(Convert.ToString(o[select.Groups[2].Value], CultureInfo.InvariantCulture), select.Groups[4].Value, StringComparison.OrdinalIgnoreCase)));
            }
            else if (associators.Groups[1].Value.Equals("Win32_LogicalDisk", StringComparison.OrdinalIgnoreCase) &&
                associators.Groups[2].Value.Equals("DeviceID", StringComparison.OrdinalIgnoreCase) &&
                associators.Groups[4].Value.Equals("Win32_LogicalDiskToPartition", StringComparison.OrdinalIgnoreCase))
            {
                objects.AddRange(PartitionsOfMount(associators.Groups[3].Value)
                    .Select(p => new ManagementObject("Win32_DiskPartition", new Dictionary<string, object>())));
            }

            return new ManagementObjectCollection(objects);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The instances of a class, each with the properties this machine can tell: DMI (else the
        /// device tree) for the computer, BIOS serial and product UUID (else /etc/machine-id),
        /// /sys/block for the disk drives, the mounted drives for the logical disks.
        /// </summary>
        private static IEnumerable<ManagementObject> Instances(string className)
        {
            switch (className.ToUpperInvariant())
            {
                case "WIN32_COMPUTERSYSTEM":
                    var domain = Read("/proc/sys/kernel/domainname");

                    // Without DMI, the device tree's first compatible entry names the board as "vendor,model".
                    var board = Read("/sys/firmware/devicetree/base/compatible")?.Split('\0')[0].Split(new[] { ',' }, 2);
                    return new[]
                    {
                        new ManagementObject("Win32_ComputerSystem", new Dictionary<string, object>
                        {
                            ["Manufacturer"] = Read("/sys/class/dmi/id/sys_vendor") ?? board?[0],
                            ["Model"] = Read("/sys/class/dmi/id/product_name") ?? board?[board.Length - 1],
                            ["Domain"] = domain == "(none)" ? null : domain,
                        }),
                    };
                case "WIN32_BIOS":
                    return new[] { new ManagementObject("Win32_BIOS", new Dictionary<string, object> { ["SerialNumber"] = Read("/sys/class/dmi/id/product_serial") }) };
                case "WIN32_COMPUTERSYSTEMPRODUCT":
                    var uuid = Read("/sys/class/dmi/id/product_uuid") ??
                        (Guid.TryParseExact(Read("/etc/machine-id"), "N", out var machineId) ? machineId.ToString() : null);
                    return new[] { new ManagementObject("Win32_ComputerSystemProduct", new Dictionary<string, object> { ["UUID"] = uuid?.ToUpperInvariant() }) };
                case "WIN32_DISKDRIVE":
                    // Device type 5 is a CD/DVD drive, which WMI lists as Win32_CDROMDrive instead.
                    return Directory.GetDirectories("/sys/block").OrderBy(d => d, StringComparer.Ordinal)
                        .Where(d => Directory.Exists(Path.Combine(d, "device")) && Read(Path.Combine(d, "device", "type")) != "5")
                        .Select(d => new ManagementObject("Win32_DiskDrive", new Dictionary<string, object>
                        {
                            ["SerialNumber"] = Read(Path.Combine(d, "device", "serial")) ?? Read(Path.Combine(d, "serial")),
                        }))
                        .ToList();
                case "WIN32_LOGICALDISK":
                    return DriveInfo.GetDrives().Select(d => new ManagementObject("Win32_LogicalDisk", new Dictionary<string, object>
                    {
                        ["DeviceID"] = d.Name,
                        ["DriveType"] = (uint)d.DriveType,
                    })).ToList();
                default:
                    return Enumerable.Empty<ManagementObject>();
            }
        }

        /// <summary>
        /// The partitions under the block device mounted at the mount point: the device itself
        /// when it is a partition, else the partitions beneath it (device mapper, md); none for a
        /// whole disk or a filesystem without a device.
        /// </summary>
        private static IEnumerable<string> PartitionsOfMount(string mountPoint)
        {
            var source = File.ReadAllLines("/proc/mounts").Select(l => l.Split(' '))
                .LastOrDefault(f => f.Length > 1 && f[1] == mountPoint)?[0];
            if (source == null || !source.StartsWith("/dev/", StringComparison.Ordinal))
            {
                return Enumerable.Empty<string>();
            }

            var name = Path.GetFileName(source);
            var block = Directory.GetDirectories("/sys/class/block")
                .FirstOrDefault(d => Path.GetFileName(d) == name || Read(Path.Combine(d, "dm", "name")) == name);

            return block == null ? Enumerable.Empty<string>() : Partitions(block);
        }

        private static IEnumerable<string> Partitions(string block)
        {
            if (File.Exists(Path.Combine(block, "partition")))
            {
                return new[] { Path.GetFileName(block) };
            }

            var slaves = Path.Combine(block, "slaves");
            return Directory.Exists(slaves) ? Directory.GetDirectories(slaves).SelectMany(Partitions).ToList() : Enumerable.Empty<string>();
        }

        /// <summary>
        /// The trimmed text of a system file, or null when it is missing, unreadable or empty.
        /// </summary>
        private static string Read(string path)
        {
            try
            {
                var text = File.ReadAllText(path).Trim();
                return text.Length == 0 ? null : text;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// The objects a query returned.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count => this.objects.Count;

        public IEnumerator GetEnumerator()
        {
            return this.objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
