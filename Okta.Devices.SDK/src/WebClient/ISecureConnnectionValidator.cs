using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Okta.Devices.SDK.WebClient
{
    /// <summary>
    /// Certificate chain validator.
    /// </summary>
    public interface ISecureConnnectionValidator
    {
        /// <summary>
        /// Validate certificate chain at connection time
        /// </summary>
        /// <param name="sender">Sender sub-system</param>
        /// <param name="certificate">X509 certificate</param>
        /// <param name="chain">X509 certificate chain</param>
        /// <param name="sslPolicyErrors">SSL policy errors</param>
        /// <returns>True if the certificate chain was validated, false otherwise</returns>
        bool ValidateConnection(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors);

        /// <summary>
        /// Add the given URI back to the bypass list to enable proper secure connection validation.
        /// </summary>
        /// <param name="requestUri">Any URI</param>
        /// <returns>True if the URI is an HTTPS URI to be added back to the validation list, false otherwise.</returns>
        bool AddToBypassList(System.Uri requestUri);

        /// <summary>
        /// Remove the given URI back to the bypass list to enable proper secure connection validation.
        /// </summary>
        /// <param name="requestUri">Any URI</param>
        /// <returns>True if the URI is an HTTPS URI to be removed back from the validation list, false otherwise.</returns>
        bool RemoveFromBypassList(System.Uri requestUri);
    }
}
