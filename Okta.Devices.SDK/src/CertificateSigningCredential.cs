using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Okta.Devices.SDK.Credentials;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Signs with the RSA private key of a certificate, identified by the certificate's thumbprint.
    /// </summary>
    internal class CertificateSigningCredential : ISigningCredential
    {
        private readonly X509Certificate2 certificate;

        public CertificateSigningCredential(X509Certificate2 certificate)
        {
            this.certificate = certificate;
        }

        /// <inheritdoc/>
        public string Id => this.certificate.Thumbprint;

        /// <summary>
        /// Gets the name of the key storage or cryptographic service provider that holds the private key.
        /// </summary>
        public string Provider
        {
            get
            {
                using (var key = this.certificate.GetRSAPrivateKey())
                {
                    return (key as RSACng)?.Key.Provider.Provider ?? (key as RSACryptoServiceProvider)?.CspKeyContainerInfo.ProviderName;
                }
            }
        }

        /// <summary>
        /// A certificate's key belongs to the certificate store, never to the authenticator sandbox.
        /// </summary>
        public bool IsSandboxed => false;

        /// <inheritdoc/>
        public string KeyType => KeyAlgorithmNames.RSA;

        /// <inheritdoc/>
        public byte[] SignHash(byte[] hash, string hashAlgorithm)
        {
            using (var key = this.certificate.GetRSAPrivateKey())
            {
                return key.SignHash(hash, new HashAlgorithmName(hashAlgorithm), RSASignaturePadding.Pkcs1);
            }
        }

        /// <inheritdoc/>
        public byte[] HashAndSignData(byte[] data, string hashAlgorithm)
        {
            using (var key = this.certificate.GetRSAPrivateKey())
            {
                return key.SignData(data, new HashAlgorithmName(hashAlgorithm), RSASignaturePadding.Pkcs1);
            }
        }
    }
}
