/*
 * Platform error codes: Unknown is -1 and None is 0, so the default value means no error. The
 * implicit values count up from None, so InternalError is 1 and WindowsPasswordPolicyFailed is 16.
 */
namespace Okta.Devices.SDK
{
    public enum PlatformErrorCode
    {
        Unknown = -1,
        None = 0,
        InternalError,
        UnknownError,
        UserCancelled,
        InvalidUserInput,
        Timeout,
        NotImplemented,
        NotSupported,
        KeyNotFound,
        KeyTemporarilyNotAvailable,
        IntermittentInternalError,
        SandboxUpdateRequiredError,
        IncorrectPassword,
        TpmError,
        AccessDenied,
        RemoteSessionNotAllowed,
        WindowsPasswordPolicyFailed,
    }
}
