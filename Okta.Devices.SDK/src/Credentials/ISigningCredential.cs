namespace Okta.Devices.SDK.Credentials
{
    /// <summary>
    /// Interface representing Key Signing Semantics.
    /// </summary>
    public interface ISigningCredential : IDeviceCredentialIdentifier
    {
        /// <summary>
        /// Sign with the supplied hash.
        /// </summary>
        /// <param name="hash">Hash to be signed.</param>
        /// <param name="hashAlgorithm">Hash algorithm used</param>
        /// <returns>Signed data.</returns>
        byte[] SignHash(byte[] hash, string hashAlgorithm);

        /// <summary>
        /// Hash and sign the data.
        /// </summary>
        /// <param name="data">Data to be hashed and signed.</param>
        /// <param name="hashAlgorithm">Hashing algorithm</param>
        /// <returns>Signed data</returns>
        byte[] HashAndSignData(byte[] data, string hashAlgorithm);
    }
}
