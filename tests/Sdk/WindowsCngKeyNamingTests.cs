using System;
using System.Text.RegularExpressions;
using Okta.Devices.SDK;
using Okta.Devices.SDK.Authenticator;
using Okta.Devices.SDK.Credentials;
using Okta.Devices.SDK.Credentials.Internal;
using Okta.Devices.SDK.Win32;
using Xunit;

namespace Security.Tests.Sdk
{
    /// <summary>
    /// The test reads what the key store logs through the static OktaAuthenticator.Logger, which
    /// other test classes replace, so it runs alone.
    /// </summary>
    [CollectionDefinition(nameof(WindowsCngKeyNamingTests), DisableParallelization = true)]
    [Collection(nameof(WindowsCngKeyNamingTests))]
    public class WindowsCngKeyNamingTests
    {
        [Fact]
        public void NewPinKeyIsNamedUnderTheUserAndClientContainer()
        {
            var clientId = "client" + Guid.NewGuid().ToString("N");
            var logger = new InMemoryLogger(100, LogLevel.Debug);
            OktaAuthenticator.Logger = logger;
            var credentialManager = new TestProvider(clientId).GetCredentialManager();
            var options = new CredentialCreationOptions(VerificationCredentialType.UserPresence, AuthenticatorKeyCreationFlags.DisableWindowsHello, 2048, DeviceCredentialType.Rsa);

            // The name is made before the key store is reached; without a window for the PIN
            // prompt the store refuses the key.
            var exception = Assert.Throws<WindowsCryptographicException>(() => credentialManager.CreateKey(options));

            Assert.Equal(PlatformErrorCode.InternalError, exception.ErrorCode);
            // <SID>//<clientId>//<short>_<GUID>: a PIN key in the software provider is PNS, the
            // GUID is upper-case hex without hyphens. Here the SID lookup is Windows-only and fails,
            // so the SID part is empty.
            var line = Regex.Match(logger.ToString(), "Creating 2048bit key (\\S+) from provider Software\\|False and container (\\S*)\\.");
            Assert.True(line.Success, logger.ToString());
            Assert.Matches("^PNS_[0-9A-F]{32}$", line.Groups[1].Value);
            Assert.Matches("^(S-1-[0-9-]+)?//" + clientId + "//$", line.Groups[2].Value);
        }

        /// <summary>
        /// The caller's part: the SDK's own provider builds the key store manager.
        /// </summary>
        private sealed class TestProvider : Win32DeviceDependencyProvider
        {
            private readonly string clientId;

            public TestProvider(string clientId)
            {
                this.clientId = clientId;
            }

            public override IAuthenticatorApplication GetAuthenticatorApplication() => new AuthenticatorApplication(this.clientId);

            public override ICredentialOptions GetCredentialOptions() => throw new NotSupportedException();

            public override ILogger GetLogger() => throw new NotSupportedException();

            public override IStorageManager GetStorageManager() => throw new NotSupportedException();

            protected override IAuthenticatorSandbox GetAuthenticatorSandbox() => null;
        }
    }
}
