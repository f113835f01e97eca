/*
 * Builds a User-Agent string once per process and caches it. The first GetUserAgent call runs
 * GetUserAgentString, which joins space-separated tokens: a product name with this assembly's
 * version, the runtime version, the platform with the OS version, and the manufacturer and model
 * when both are known. Hardware facts come lazily from a WMI query on Win32_ComputerSystem, and
 * the OS version comes from a native call. Name-like parts pass through
 * NormalizeUserAgentComponent so each fits inside a single token.
 */
using Okta.IdentityService.Interop;
using System;
using System.Management;
using System.Reflection;
using System.Text;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;

namespace Okta.IdentityService.DirectAuth
{
    internal static class UserAgentBuilder
    {
        private const int UserAgentComponentMaxLength = 30;

        /// <summary>
        /// Each run of separators or whitespace becomes one underscore. For example, "Surface Pro
        /// (7)" becomes "Surface_Pro_7_", because the space and "(" form a single run.
        /// </summary>
        private static readonly Regex DisallowedUserAgentComponentCharacters = new Regex(
                                                                                    @"[\(\),/:;<=>\?@\[\\\]\{\}\s]+",
                                                                                    RegexOptions.Multiline | RegexOptions.Compiled);

        /// <summary>
        /// With PublicationOnly, threads that race on first use may each build the string, but all
        /// of them see the first result published. An exception is not cached, so a later call
        /// tries again.
        /// </summary>
        private static Lazy<string> UserAgent = new Lazy<string>(() => GetUserAgentString(), LazyThreadSafetyMode.PublicationOnly);
        /// <summary>
        /// When the query returns no object, the null-conditional reads leave Manufacturer and
        /// Model null, and the device token is then skipped.
        /// </summary>
        private static Lazy<DeviceInfo> deviceInfo = new Lazy<DeviceInfo>(() =>
        {
            DeviceInfo deviceInfo = new DeviceInfo();

            // Get Hardware Info
            using (ManagementObject mo = GetManagementObject("Win32_ComputerSystem"))
            {
                deviceInfo.Manufacturer = (string)mo?["Manufacturer"];
                deviceInfo.Model = (string)mo?["Model"];
            }

            deviceInfo.OsVersion = NativeMethods.GetNativeOsVersion();
            return deviceInfo;
        }, LazyThreadSafetyMode.PublicationOnly);

        public static string GetUserAgent()
        {
            return UserAgent.Value;
        }

        internal class DeviceInfo
        {
            internal string Manufacturer { get; set; }

            internal string Model { get; set; }

            internal string OsVersion { get; set; }

            internal string Platform
            {
                get { return "Windows"; }
            }
        }

        private static string GetUserAgentString()
        {
            StringBuilder sb = new StringBuilder();

            // Specify DeviceAccess version
            Version sdkVersion = Assembly.GetAssembly(typeof(UserAgentBuilder)).GetName().Version;
            // Every token ends with a space, so the finished string has a trailing space.
            sb.Append($"{NormalizeUserAgentComponent("Okta Device Access", UserAgentComponentMaxLength)}/{sdkVersion} ");

            // Specify .NET CLR version
            Version clrVersion = Environment.Version;
            sb.Append($"{NormalizeUserAgentComponent(".NET CLR", UserAgentComponentMaxLength)}/{clrVersion} ");

            string platform = deviceInfo.Value.Platform;
            string osVersion = deviceInfo.Value.OsVersion;
            string manufacturer = deviceInfo.Value.Manufacturer;
            string model = deviceInfo.Value.Model;
            sb.Append(NormalizeUserAgentComponent(platform, UserAgentComponentMaxLength) + "/" + osVersion + " ");
            // The device is left out where the machine tells no manufacturer or model, since an
            // empty product or version is no valid User-Agent token.
            if (!string.IsNullOrEmpty(manufacturer) && !string.IsNullOrEmpty(model))
            {
                sb.Append(NormalizeUserAgentComponent(manufacturer, UserAgentComponentMaxLength) + "/" + NormalizeUserAgentComponent(model, UserAgentComponentMaxLength) + " ");
            }

            return sb.ToString();
        }

        private static ManagementObject GetManagementObject(string managementPath, string scope = @"ROOT\CIMV2")
        {
            using (var mgmtCollection = ListManagementsObjects("SELECT * from " + managementPath, scope))
            {
                // The result is the first instance, or null if there is none. The collection is
                // disposed here, while the returned object belongs to the caller, who disposes it
                // with its own using block.
                return mgmtCollection.OfType<ManagementObject>().FirstOrDefault();
            }
        }

        private static ManagementObjectCollection ListManagementsObjects(string query, string scope = @"ROOT\CIMV2")
        {
            using (var search = new ManagementObjectSearcher(scope, query))
            {
                // Get runs the query. The searcher is disposed, but the caller owns the returned
                // collection.
                return search.Get();
            }
        }

        private static string NormalizeUserAgentComponent(string component, int maxLength = UserAgentComponentMaxLength)
        {
            // Null or empty input is returned unchanged, so callers may get null back.
            if (string.IsNullOrEmpty(component)) {
                return component;
            }

            var normalizedComponent = DisallowedUserAgentComponentCharacters.Replace(component, "_");

            // Truncation happens after replacement, so a 40-character model keeps only its first
            // 30 characters.
            return normalizedComponent.Substring(0, Math.Min(normalizedComponent.Length, maxLength));
        }
    }
}
