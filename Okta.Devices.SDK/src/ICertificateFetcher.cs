using Okta.Devices.SDK.Serialization;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Finds certificates from the listed issuers and checks whether their private keys can be
    /// used.
    /// </summary>
    public interface ICertificateFetcher
    {
        /// <summary>
        /// Get all the signing certificates issued by given issuers.
        /// </summary>
        /// <param name="issuers">The list of certificate issuer info</param>
        /// <returns>The list of matching certificates</returns>
        List<X509Certificate2> GetSigningCertificateIssuedBy(IList<CertificateIssuerInfo> issuers);

        /// <summary>
        /// Determine whether the private key of the given cert can be accessed
        /// </summary>
        /// <param name="certificate">The cert of interest</param>
        /// <param name="requireSilent">Whether the operation is silent (no UI can be shown)</param>
        bool CanAccessPrivateKey(X509Certificate2 certificate, bool requireSilent = false);
    }
}
