/*
 * Runs the registry helper against a throwaway key under the current user and the DPAPI helper
 * against a short byte message. Each check expects values to come back as written, missing
 * registry values to give the default, and altered bytes to be refused.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Okta.DeviceAccess.Core.DPAPIHelper;
using Okta.DeviceAccess.Core.Registry;
using Xunit;

namespace Security.Tests.Core
{
    public class RegistryAndDpapiTests
    {
        [Fact]
        public void RegistryValueReadsBackAndMissingValueGivesDefault()
        {
            // A fresh GUID in N form (32 hex digits, no dashes) gives each run its own key, so
            // leftover values from an earlier run cannot satisfy the reads.
            var path = @"Software\Security.Tests\Core\" + Guid.NewGuid().ToString("N");
            var registryHelper = new RegistryHelper();
            try
            {
                registryHelper.SetRegistryValue(Registry.CurrentUser, path, "MaxLoginsWithOfflineFactor", 7, RegistryValueKind.DWord);
                registryHelper.SetRegistryValue(Registry.CurrentUser, path, "MfaRequiredList", new[] { "ann@example.com" }, RegistryValueKind.MultiString);

                Assert.Equal(7, registryHelper.GetRegistryValueOrDefault(Registry.CurrentUser, path, "MaxLoginsWithOfflineFactor", defaultValue: 50));
                Assert.Equal(new[] { "ann@example.com" }, registryHelper.GetRegistryValueOrDefault(Registry.CurrentUser, path, "MfaRequiredList", defaultValue: new[] { "*" }));
                // No value of this name was written, so the test expects the supplied default, 60,
                // to come back.
                Assert.Equal(60, registryHelper.GetRegistryValueOrDefault(Registry.CurrentUser, path, "MFAGracePeriodInMinutes", defaultValue: 60));
            }
            finally
            {
                // Passing false lets cleanup succeed even when the key was never created because a
                // write failed first.
                Registry.CurrentUser.DeleteSubKeyTree(path, false);
            }
        }

        [Fact]
        public void DpapiDecryptUndoesEncryptAndRejectsTamperedBytes()
        {
            var dpapiHelper = new DpapiHelper();
            var message = Encoding.UTF8.GetBytes("{\"__type\":\"StartLogon\"}");

            var protectedBytes = dpapiHelper.Encrypt(message);

            Assert.NotEqual(message, protectedBytes);
            Assert.Equal(message, dpapiHelper.Decrypt(protectedBytes));
            // Flipping every bit of the middle byte (index 50 for a 100-byte blob) must make
            // Decrypt throw; ThrowsAny also accepts subclasses of CryptographicException.
            protectedBytes[protectedBytes.Length / 2] ^= 0xFF;
            Assert.ThrowsAny<CryptographicException>(() => dpapiHelper.Decrypt(protectedBytes));
        }
    }
}
