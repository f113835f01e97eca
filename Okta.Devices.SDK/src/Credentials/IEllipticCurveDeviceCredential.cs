namespace Okta.Devices.SDK.Credentials
{
    /// <summary>
    /// Interface abstraction that denotes device has a elliptic curve key credential.
    /// </summary>
    public interface IEllipticCurveDeviceCredential : IDeviceCredential
    {
        /// <summary>
        /// Gets the Public X co-ordinate parameter.
        /// </summary>
        string GetX();

        /// <summary>
        /// Gets the Public Y co-ordinate parameter.
        /// </summary>
        string GetY();
    }
}
