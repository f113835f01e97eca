using System.Threading.Tasks;
using Okta.Devices.SDK.Identity;
using Okta.Devices.SDK.Serialization;

namespace Okta.Devices.SDK.Credentials
{
    /// <summary>
    /// Define an abstraction interface the platform client code can use to interact with
    /// the OS key OS Security Management operations
    /// </summary>
    public interface ICredentialManagerAbstraction
    {
        /// <summary>
        /// Gets a value indicating whether the platform supports hardware keys.
        /// </summary>
        bool SupportsHardwareKeys { get; }

        /// <summary>
        /// Create a new credential
        /// </summary>
        /// <param name="methodType">authenticator method type</param>
        /// <param name="externalUrl">external web server origin</param>
        /// <param name="correlationId">correlation Id</param>
        /// <returns>Credential handle and JSON Web Key</returns>
        Task<(IDeviceCredentialIdentifier credentialId, JSonWebKey publicKey)> CreateCredential(VerificationCredentialType methodType, string externalUrl, string correlationId);

        /// <summary>
        /// Hash and sign the supplied data with the passed in credential
        /// </summary>
        /// <param name="credentialId">Credential Id</param>
        /// <param name="data">Data to hash and sign</param>
        /// <param name="hashAlgorithm">Hashing algorithm</param>
        /// <param name="externalUrl">external web server origin</param>
        /// <param name="correlationId">correlation Id</param>
        /// <returns>Signed data</returns>
        Task<byte[]> CreateSignature(IDeviceCredentialIdentifier credentialId, byte[] data, string hashAlgorithm, string externalUrl, string correlationId);

        /// <summary>
        /// Sign a Device Token.
        /// </summary>
        /// <param name="credentialId">Credential identifier.</param>
        /// <param name="token">Device Token instance.</param>
        /// <param name="externalUrl">external web server origin</param>
        /// <param name="correlationId">correlation Id</param>
        /// <typeparam name="T">Device Token payload type</typeparam>
        /// <returns>The task representing the result signed token </returns>
        Task SignDeviceToken<T>(IDeviceCredentialIdentifier credentialId, DeviceTokenBase<T> token, string externalUrl, string correlationId)
            where T : JsonWebTokenPayload;

        /// <summary>
        /// Remove the credential from Secure Enclave (TPM) and the key chain
        /// </summary>
        /// <param name="credentialId">Credential Id</param>
        /// <returns>True if success, otherwise false</returns>
        bool RemoveCredential(IDeviceCredentialIdentifier credentialId);
    }
}
