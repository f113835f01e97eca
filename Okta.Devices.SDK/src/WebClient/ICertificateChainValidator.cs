using System.Security.Cryptography.X509Certificates;

namespace Okta.Devices.SDK.WebClient
{
    /// <summary>
    /// Interface definition for validating a public key info
    /// https://www.hpkp.io/
    /// </summary>
    public interface ICertificateChainValidator
    {
        /// <summary>
        /// Validates the public key list for the specified X509 Certificate
        /// </summary>
        /// <param name="cert">X509 certificate</param>
        /// <param name="chain">X509 chain</param>
        /// <param name="bypassLeafCertRevocation">Ignore Leaf cert revocation check</param>
        /// <returns>True if the certificate chain was validated, false otherwise</returns>
        bool ValidateCertificateChain(X509Certificate cert, X509Chain chain, bool bypassLeafCertRevocation = false);
    }
}
