/*
 * Key algorithm: Rsa is 1, EllipticCurve is 2, and Unknown is 0.
 */
namespace Okta.Devices.SDK.Credentials
{
    public enum DeviceCredentialType
    {
        Unknown = 0,
        Rsa,
        EllipticCurve,
    }
}
