using System.Collections.Generic;

namespace Okta.Devices.SDK.WebClient
{
    /// <summary>
    /// List of referred domains maintained for public key pinning
    /// </summary>
    public interface IPublicKeyList
    {
        /// <summary>
        /// Gets the pinned list of domain and public key pair
        /// </summary>
        Dictionary<string, byte[][]> PinnedKeyList { get; }
        
        /// <summary>
        /// Gets the pinned list of domain and certificate pair
        /// </summary>
        Dictionary<string, byte[][]> PinnedCertificateList { get; }

        /// <summary>
        /// Gets the list of exempted domains that need to be bypassed, main use for development
        /// </summary>
        IEnumerable<string> ExemptedDomains { get; }

        /// <summary>
        /// Determines if the supplied URI is to a pinned endpoint
        /// </summary>
        /// <param name="uri">URI to check for</param>
        /// <returns>True if the URI points to the domain that is pinned, false otherwise.</returns>
        bool IsPinnedUrl(System.Uri uri);
    }
}
