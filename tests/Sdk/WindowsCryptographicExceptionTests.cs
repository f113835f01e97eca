/*
 * Checks that WindowsCryptographicException turns each raw CryptoErrorCode into the expected
 * PlatformErrorCode in ErrorCode while IsError still recognizes the raw code it was built from.
 * Several raw codes share one platform code, for example three password-related errors all become
 * WindowsPasswordPolicyFailed, and the table also pins which codes land in InternalError and which
 * in UnknownError.
 */
using Okta.Devices.SDK;
using Okta.Devices.SDK.Windows.Native.Interop;
using Xunit;

namespace Security.Tests.Sdk
{
    public class WindowsCryptographicExceptionTests
    {
        public WindowsCryptographicExceptionTests()
        {
            // AccessDenied asks WTS whether the session is remote and logs the failed query here.
            OktaAuthenticator.Logger = new InMemoryLogger(100);
        }

        /// <summary>
        /// A Theory runs once for each InlineData row, so every mapping is a separate test case.
        /// </summary>
        [Theory]
        [InlineData(CryptoErrorCode.Success, PlatformErrorCode.None)]
        [InlineData(CryptoErrorCode.NteUserCancelled, PlatformErrorCode.UserCancelled)]
        [InlineData(CryptoErrorCode.NteIncorrectPassword, PlatformErrorCode.IncorrectPassword)]
        [InlineData(CryptoErrorCode.NteFail, PlatformErrorCode.InternalError)]
        [InlineData(CryptoErrorCode.EFileNotFound, PlatformErrorCode.InternalError)]
        [InlineData(CryptoErrorCode.ErrorInvalidWindowHandle, PlatformErrorCode.InternalError)]
        [InlineData(CryptoErrorCode.ENotImpl, PlatformErrorCode.NotImplemented)]
        [InlineData(CryptoErrorCode.NteNoKey, PlatformErrorCode.KeyNotFound)]
        [InlineData(CryptoErrorCode.NteBadKeyset, PlatformErrorCode.KeyNotFound)]
        [InlineData(CryptoErrorCode.NteSilentContext, PlatformErrorCode.KeyTemporarilyNotAvailable)]
        [InlineData(CryptoErrorCode.NteDeviceNotReady, PlatformErrorCode.KeyTemporarilyNotAvailable)]
        [InlineData(CryptoErrorCode.Timeout, PlatformErrorCode.Timeout)]
        [InlineData(CryptoErrorCode.Tpm20EHandle, PlatformErrorCode.TpmError)]
        [InlineData(CryptoErrorCode.EPasswordMustChange, PlatformErrorCode.WindowsPasswordPolicyFailed)]
        [InlineData(CryptoErrorCode.ErrorPasswordExpired, PlatformErrorCode.WindowsPasswordPolicyFailed)]
        [InlineData(CryptoErrorCode.ErrorLogonFailure, PlatformErrorCode.WindowsPasswordPolicyFailed)]
        [InlineData(CryptoErrorCode.NteBadKey, PlatformErrorCode.UnknownError)]
        [InlineData(CryptoErrorCode.EFail, PlatformErrorCode.UnknownError)]
        // Outside a remote session (here the session query fails, which counts as not remote).
        [InlineData(CryptoErrorCode.AccessDenied, PlatformErrorCode.AccessDenied)]
        public void CryptoErrorMapsToItsPlatformErrorAndKeepsTheRawCode(CryptoErrorCode code, PlatformErrorCode expected)
        {
            // The first argument is only an operation label; the mapping depends on the code
            // alone.
            var exception = new WindowsCryptographicException("operation", code);

            Assert.Equal(expected, exception.ErrorCode);
            // IsError with the original code still holds after mapping, so the raw code is kept
            // alongside the coarser ErrorCode.
            Assert.True(exception.IsError(code));
        }
    }
}
