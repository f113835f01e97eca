using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Okta.IdentityService;
using Okta.IdentityService.Helpers;
using Okta.IdentityService.Injector;
using Okta.IdentityService.YubiKey;
using OtpNet;
using SimpleInjector;
using Xunit;
using Yubico.YubiKey;

namespace Security.Tests.Service
{
    /// <summary>
    /// The tests share the service's static container and the registry, so they run one at a time.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class ServiceCollection : ICollectionFixture<ServiceTestContainer>
    {
        public const string Name = "Service container";
    }

    /// <summary>
    /// The service's container as OnStart builds it, with only the machine-bound seams doubled,
    /// and the policy values and user keys the tests write, removed again.
    /// </summary>
    public class ServiceTestContainer : IDisposable
    {
        public const string PoliciesPath = @"SOFTWARE\Policies\Okta\Okta Device Access";
        public const string UserPoliciesPath = @"SOFTWARE\Okta\Okta Device Access\User Policies";

        private readonly List<string> userKeys = new List<string>();

        public ServiceTestContainer()
        {
            OktaDeviceAccessContainer.InitializeInjector(container =>
            {
                container.RegisterSingleton<IMachineState, TestMachineState>();
                container.RegisterSingleton<IActiveDirectoryUtils, TestActiveDirectoryUtils>();
                container.RegisterSingleton<IYubiKeyHelper, TestYubiKeyHelper>();
            });
            ResetPolicies();
        }

        public static T Get<T>() where T : class => OktaDeviceAccessContainer.GetInstance<T>();

        /// <summary>
        /// A domain account of its own for each test, so no stored policy value carries over.
        /// </summary>
        public UserAccountName NewDomainUser(string prefix)
        {
            return this.NewUser($@"CORP\{prefix}{Guid.NewGuid():N}");
        }

        public UserAccountName NewUser(string name)
        {
            var account = new UserAccountName(Get<IMachineState>(), name);
            this.userKeys.Add($@"{UserPoliciesPath}\{account.Upn}");
            return account;
        }

        /// <summary>
        /// Back to the policies' defaults: no values under the policies key.
        /// </summary>
        public static void ResetPolicies()
        {
            Registry.LocalMachine.DeleteSubKeyTree(PoliciesPath, false);
        }

        public static void SetPolicy(string name, object value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(PoliciesPath))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>
        /// The values under a key of HKLM, to be put back by Restore.
        /// </summary>
        public static (string, object)[] Save(string path, params string[] names)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(path))
            {
                return Array.ConvertAll(names, name => (name, key.GetValue(name)));
            }
        }

        /// <summary>
        /// Puts back values saved by Save; a value that was absent is deleted.
        /// </summary>
        public static void Restore(string path, (string name, object value)[] values)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(path))
            {
                foreach (var (name, value) in values)
                {
                    if (value == null)
                    {
                        key.DeleteValue(name, false);
                    }
                    else
                    {
                        key.SetValue(name, value);
                    }
                }
            }
        }

        public void Dispose()
        {
            ResetPolicies();
            foreach (var userKey in this.userKeys)
            {
                Registry.LocalMachine.DeleteSubKeyTree(userKey, false);
            }
        }
    }

    /// <summary>
    /// A machine named TESTPC in the corp.test domain, with no network (offline factors only)
    /// unless a test sets Online.
    /// </summary>
    internal sealed class TestMachineState : IMachineState
    {
        public bool Online { get; set; }

        public bool IsNetworkAvailable() => this.Online;

        public string GetLocalMachineName() => "TESTPC";

        public string GetLocalMachineFqdn() => "testpc.corp.test";

        public string GetDomainName() => "corp.test";

        public bool IsJoinedToDomain() => true;
    }

    /// <summary>
    /// Users whose name starts with "grp" are in the group "MFA Users". For users whose name starts
    /// with "nodc" no domain controller answers.
    /// </summary>
    internal sealed class TestActiveDirectoryUtils : IActiveDirectoryUtils
    {
        public string[] GetRecursiveGroupsForUser(string username)
        {
            if (username.StartsWith("nodc"))
            {
                throw new InvalidOperationException("The server is not operational.");
            }

            return username.StartsWith("grp") ? new[] { "Domain Users", "MFA Users" } : new[] { "Domain Users" };
        }
    }

    /// <summary>
    /// No YubiKey is attached unless a test attaches one. The attached key keeps the credentials
    /// written to it and answers with their TOTP codes, as the key's OATH application does.
    /// </summary>
    internal sealed class TestYubiKeyHelper : IYubiKeyHelper
    {
        private readonly Dictionary<(int?, string, string), string> credentials = new Dictionary<(int?, string, string), string>();

        public IYubiKeyDevice Attached { get; set; }

        public IEnumerable<IYubiKeyDevice> GetAllYubiKeys() => this.Attached == null ? Enumerable.Empty<IYubiKeyDevice>() : new[] { this.Attached };

        public IYubiKeyDevice GetAttachedEnrolledYubiKey(IEnumerable<int?> listOfEnrolledSerialNumbers) => this.GetAllYubiKeys().FirstOrDefault(x => listOfEnrolledSerialNumbers.Contains(x.SerialNumber));

        public IYubiKeyDevice GetYubiKeyBySerialNumber(int? serialNumber) => this.GetAllYubiKeys().FirstOrDefault(x => x.SerialNumber == serialNumber);

        public Task<string> GetTotpAsync(IYubiKeyDevice yubiKeyDevice, string issuer, string accountName)
        {
            var found = this.credentials.TryGetValue((yubiKeyDevice.SerialNumber, issuer, accountName), out var secret);
            return Task.FromResult(found ? new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp() : null);
        }

        public void SaveYubiKeyCredential(IYubiKeyDevice yubiKeyDevice, string issuer, string accountName, string secret) => this.credentials[(yubiKeyDevice.SerialNumber, issuer, accountName)] = secret;

        public void DeleteYubiKeyCredential(int? serialNumber, string issuer, string accountName) => this.credentials.Remove((serialNumber, issuer, accountName));
    }
}
