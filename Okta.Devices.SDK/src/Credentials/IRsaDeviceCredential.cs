namespace Okta.Devices.SDK.Credentials
{
    /// <summary>
    /// Interface abstraction that denotes device has a RSA credential key pair.
    /// </summary>
    public interface IRsaDeviceCredential : IDeviceCredential
    {
        /// <summary>
        /// Gets the Modulus component of the public key pair.
        /// </summary>
        /// <returns>Modulus string encoded in Base64</returns>
        string GetModulus();

        /// <summary>
        /// Gets the Exponent part of the public key pair.
        /// </summary>
        /// <returns>Exponent string encoded in Base64</returns>
        string GetExponent();
    }
}
