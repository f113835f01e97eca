/*
 * Configures a per-user custom URI scheme and reads back the keys it writes under
 * HKCU\Software\Classes. The scheme's key tree is deleted in finally, whether or not the checks
 * pass.
 */
using System;
using Microsoft.Win32;
using Okta.Devices.SDK.Core.Bindings;
using Xunit;

namespace Security.Tests.Win32
{
    public class Win32CustomUriSchemeBindingTests
    {
        [Fact]
        public void ConfigureWritesTheSchemeKeysForTheUser()
        {
            // The GUID makes the scheme unique, so it cannot clash with an existing registration.
            var scheme = "oktatest" + Guid.NewGuid().ToString("N");
            var binding = new Win32CustomUriSchemeBinding(new Uri(scheme + ":/challenge"), "/opt/okta/Authenticator.exe", machineContext: false);
            try
            {
                binding.Configure();

                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + scheme))
                using (var command = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + scheme + @"\shell\open\command"))
                {
                    Assert.Equal($"URL:{scheme} Protocol", key.GetValue(null));
                    Assert.Equal(string.Empty, key.GetValue("URL Protocol"));
                    // The command quotes both the executable path and %1, which receives the full
                    // URI.
                    Assert.Equal("\"/opt/okta/Authenticator.exe\" \"%1\"", command.GetValue(null));
                }
            }
            finally
            {
                // throwOnMissingSubKey false keeps cleanup from throwing over the real failure if
                // Configure wrote nothing.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + scheme, throwOnMissingSubKey: false);
            }
        }
    }
}
