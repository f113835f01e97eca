/*
 * Checks that IOktaDeviceAccessConfiguration reads OrgUrl, ClientId and UseDirectAuth from its key
 * under HKEY_LOCAL_MACHINE and picks up changes made after the first read. The three values are
 * saved before the test and restored in finally, so the machine's settings survive a failed
 * assertion.
 */
using Microsoft.Win32;
using Okta.DeviceAccess.Core.Configuration;
using Xunit;

namespace Security.Tests.Service
{
    [Collection(ServiceCollection.Name)]
    public class ConfigurationTests
    {
        public ConfigurationTests(ServiceTestContainer service)
        {
        }

        [Fact]
        public void OrgUrlClientIdAndUseDirectAuthAreReadFromTheRegistry()
        {
            var configuration = ServiceTestContainer.Get<IOktaDeviceAccessConfiguration>();
            // Saved before any write so the finally block can put back the values the machine had.
            var saved = ServiceTestContainer.Save(configuration.RegistryPath, "OrgUrl", "ClientId", "UseDirectAuth");
            try
            {
                using (var key = Registry.LocalMachine.CreateSubKey(configuration.RegistryPath))
                {
                    // Written as a bare host name, without a scheme.
                    key.SetValue("OrgUrl", "org.example.test");
                    key.SetValue("ClientId", "client-1");
                    // Passing false makes DeleteValue not throw when the value is already absent.
                    key.DeleteValue("UseDirectAuth", false);
                }

                Assert.Equal("https://org.example.test", configuration.OrgUrl);
                Assert.Equal("client-1", configuration.ClientId);
                Assert.False(configuration.UseDirectAuth);

                using (var key = Registry.LocalMachine.CreateSubKey(configuration.RegistryPath))
                {
                    key.SetValue("OrgUrl", "https://other.example.test");
                    // An int is stored as a DWORD; 1 reads back as true.
                    key.SetValue("UseDirectAuth", 1);
                }

                // A URL that already has a scheme comes back unchanged.
                Assert.Equal("https://other.example.test", configuration.OrgUrl);
                Assert.True(configuration.UseDirectAuth);
            }
            finally
            {
                ServiceTestContainer.Restore(configuration.RegistryPath, saved);
            }
        }
    }
}
