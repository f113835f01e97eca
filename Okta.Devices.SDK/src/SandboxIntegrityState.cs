/*
 * Sandbox check states; only Ready means it is usable.
 */
namespace Okta.Devices.SDK
{
    public enum SandboxIntegrityState
    {
        Unknown,
        NotExist,
        CannotImpersonate,
        CannotCreateKeys,
        PasswordExpired,
        Ready,
    }
}
