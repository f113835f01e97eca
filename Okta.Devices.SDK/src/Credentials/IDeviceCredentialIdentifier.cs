namespace Okta.Devices.SDK.Credentials
{
    /// <summary>
    /// Authenticator credential metadata
    /// </summary>
    public interface IDeviceCredentialIdentifier
    {
        /// <summary>
        /// Gets the underlying platform resource ID
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Gets the name of the platform credential provider.
        /// </summary>
        /// <example>Apple Secure Enclave or Windows Platform Crypto Provider</example>
        string Provider { get; }

        /// <summary>
        /// Gets a value indicating whether the credential is sandboxed or not
        /// </summary>
        bool IsSandboxed { get; }

        /// <summary>
        /// The cryptographic algorithm family with which the key is used. 
        /// For example, “RSA”, "EC" IANA (https://tools.ietf.org/html/rfc7518#section-6.1)
        /// </summary>
        string KeyType { get; }
    }
}
