/*
 * Result of sandbox creation; Unknown is 0 and so the default.
 */
namespace Okta.Devices.SDK
{
    public enum SandboxCreationResult
    {
        Unknown,
        Success,
        AlreadyExists,
        UnknownError,
    }
}
