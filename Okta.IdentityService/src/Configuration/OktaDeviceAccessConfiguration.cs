/*
 * Supplies the service's settings: fixed names, a local storage folder and key, and values read
 * from the HKEY_LOCAL_MACHINE key at RegistryPath through the injected registry helper. Each
 * registry-backed property queries the registry on every read, so a changed value is picked up at
 * the next read. When a read fails, each falls back: null for ClientId, ClientSecret and OrgUrl,
 * the running assembly's version for Version, and false for UseDirectAuth. The direct auth client
 * reads OrgUrl, ClientId and ClientSecret from here for every request it sends.
 */
using Microsoft.Win32;
using Okta.DeviceAccess.Core.Configuration;
using Okta.DeviceAccess.Core.Registry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
namespace Okta.IdentityService.Configuration
{
    internal class OktaDeviceAccessConfiguration : BaseLogConfiguration, IOktaDeviceAccessConfiguration
    {
        private readonly IRegistryHelper registryHelper;
        /// <summary>
        /// Source of the storage key; its bytes are repeated to form StorageEncryptionKey.
        /// </summary>
        private Guid storageKeyGuid = new Guid("00000000-0000-0000-0000-000000000000");

        public OktaDeviceAccessConfiguration(IRegistryHelper registryHelper)
        {
            this.registryHelper = registryHelper;
        }

        public string RegistryPath => @"Software\Okta\Okta Device Access";
        public override string EventLogSource => "BraviVik";
        public string StorageFolder
        {
            get
            {
                var localAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var storageFolder = Path.Combine(localAppDataFolder, "Okta Device Access");
                // Creates the folder on first use, so callers can write into the returned path
                // without checking that it exists.
                if (!System.IO.Directory.Exists(storageFolder))
                {
                    System.IO.Directory.CreateDirectory(storageFolder);
                }

                return storageFolder;
            }
        }

        public string StorageFileName => "OktaDeviceAccessData.dat";
        public byte[] StorageEncryptionKey
        {
            get
            {
                // The GUID's 16 bytes are appended twice, giving a 32-byte key.
                List<byte> key = new List<byte>();
                key.AddRange(this.storageKeyGuid.ToByteArray());
                key.AddRange(this.storageKeyGuid.ToByteArray());

                return key.ToArray();
            }
        }
        public string ClientId
        {
            get
            {
                if (this.registryHelper.TryGetRegistryValue(Registry.LocalMachine, RegistryPath, "ClientId", x => Convert.ToString(x), out string clientId))
                {
                    return clientId;
                }
                return null;
            }
        }

        public string ClientSecret
        {
            get
            {
                if (this.registryHelper.TryGetRegistryValue(Registry.LocalMachine, RegistryPath, "ClientSecret", x => Convert.ToString(x), out string clientSecret))
                {
                    return clientSecret;
                }
                return null;
            }
        }

        public string OrgUrl
        {
            get
            {
                if (this.registryHelper.TryGetRegistryValue(Registry.LocalMachine, RegistryPath, "OrgUrl", x => Convert.ToString(x), out string orgUrl))
                {
                    // Fallback scheme when not specified
                    return (orgUrl.StartsWith("https://") || orgUrl.StartsWith("http://") ? orgUrl : "https://" + orgUrl);
                }
                return null;
            }
        }

        public string Version
        {
            get
            {
                if (this.registryHelper.TryGetRegistryValue(Registry.LocalMachine, RegistryPath, "Version", x => Convert.ToString(x), out string version))
                {
                    return version;
                }

                // With no registry value, reports the version of the assembly running this code.
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        public int TotpCacheExpiryInMilliseconds
        {
            // Five minutes: 5 × 60 × 1000 = 300000 ms.
            get { return 5 * 60 * 1000; }
        }

        public bool UseDirectAuth
        {
            get
            {
                // Convert.ToBoolean turns the stored value into a bool; a missing or unreadable
                // value leaves direct auth off.
                if (this.registryHelper.TryGetRegistryValue(Registry.LocalMachine, RegistryPath, "UseDirectAuth", x => Convert.ToBoolean(x), out bool useDirectAuth))
                {
                    return useDirectAuth;
                }
                return false;
            }
        }
    }
}
