/*
 * Errors the server can report; Unknown is 0 and so the default.
 */
namespace Okta.Devices.SDK
{
    public enum OktaServerError
    {
        Unknown,
        DeviceDeactivated,
        DeviceDeleted,
        UserVerificationRequired,
        UserNotActive,
        TimeSkew,
        OriginMismatch,
        FipsComplanceRequired,
    }
}
