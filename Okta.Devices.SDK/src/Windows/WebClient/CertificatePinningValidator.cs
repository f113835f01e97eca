using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.WebClient;
using Okta.Devices.SDK.Windows.Native.Interop;

namespace Okta.Devices.SDK.Windows.WebClient
{
    /// <summary>
    /// Custom certificate validation callback implementation to do additional certificate pinning checks
    /// </summary>
    /// <see cref="ServicePointManager.ServerCertificateValidationCallback" />
    public class CertificatePinningValidator : ISecureConnnectionValidator
    {
        /// <summary>
        /// Certificate Chain validator
        /// </summary>
        private readonly ICertificateChainValidator chainValidator;

        /// <summary>
        /// Domains exempt from Okta domain validation
        /// </summary>
        /// <remarks>
        /// A custom bypass list shouldn't make it to production
        /// </remarks>
        private readonly ConcurrentDictionary<string, byte> bypassList;

        /// <summary>
        /// List of pinned public keys for Okta domains
        /// </summary>
        private readonly Dictionary<string, byte[][]> pinnedKeyList;

        /// <summary>
        /// List of pinned certificates for Okta domains
        /// </summary>
        private readonly Dictionary<string, byte[][]> pinnedCertificateList;

        /// <summary>
        /// List of exempted domains
        /// </summary>
        private readonly IEnumerable<string> exemptList;

        /// <summary>
        /// Constructor, for windows
        /// </summary>
        /// <param name="chainValidator">chain validator</param>
        /// <param name="publicKeyList">public key list</param>
        public CertificatePinningValidator(ICertificateChainValidator chainValidator, IPublicKeyList publicKeyList)
        {
            // The key and certificate maps and the exempt list are left null when publicKeyList is
            // null; OktaDomains and the exempt check tolerate null, but the two pinned-key lookups
            // do not.
            this.chainValidator = chainValidator;
            this.bypassList = new ConcurrentDictionary<string, byte>();

            // Dictionary keys are compared against StandardizeDomain output, so they must be in
            // the leading-dot form, for example ".acme.com", to ever match.
            this.pinnedKeyList = publicKeyList?.PinnedKeyList;
            this.pinnedCertificateList = publicKeyList?.PinnedCertificateList;
            this.exemptList = publicKeyList?.ExemptedDomains;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="chainValidator">chain validator</param>
        /// <param name="pinnedKeyList">pinned key list</param>
        /// <param name="pinnedCertificateList">pinned certificates</param>
        /// <param name="exemptList">list of exempted domains</param>
        internal CertificatePinningValidator(ICertificateChainValidator chainValidator, Dictionary<string, byte[][]> pinnedKeyList, Dictionary<string, byte[][]> pinnedCertificateList, string[] exemptList)
        {
            this.chainValidator = chainValidator;
            this.bypassList = new ConcurrentDictionary<string, byte>();

            this.pinnedKeyList = pinnedKeyList;
            this.pinnedCertificateList = pinnedCertificateList;
            this.exemptList = exemptList;
        }

        /// <summary>
        /// Gets public Okta domains from the list of pinned keys and certificates.
        /// </summary>
        private string[] OktaDomains => (
            pinnedKeyList?.Keys ??
            Enumerable.Empty<string>()).Concat(
            pinnedCertificateList?.Keys ??
            Enumerable.Empty<string>()).ToArray();

        /// <summary>
        /// Validates secure connection to Okta domain endpoint
        /// </summary>
        /// <param name="sender">validation sender</param>
        /// <param name="certificate">certificate</param>
        /// <param name="chain">certificate chain</param>
        /// <param name="sslPolicyErrors">ssl policy errors</param>
        /// <returns>true if Okta is validated. False otherwise</returns>
        public bool ValidateConnection(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            try
            {
                // A missing certificate or chain always fails, before any bypass or exempt list is
                // consulted.
                if (certificate == null || chain == null)
                {
                    OktaAuthenticator.Logger.WriteWarningEx("Certificate or chain is null, validation failed.");
                    return false;
                }

                // Any platform policy error fails the connection, even for bypassed or exempt
                // domains, so pinning only ever adds to normal TLS validation.
                if (sslPolicyErrors != SslPolicyErrors.None)
                {
                    OktaAuthenticator.Logger.WriteWarningEx($"SSL Policy Error during validation: {sslPolicyErrors}, validation failed.");
                    return false;
                }

                // Only an HttpRequestMessage or a raw host string is understood; any other sender
                // type yields null and fails below.
                var hostName = sender switch
                {
                    HttpRequestMessage requestMessage => requestMessage.RequestUri.Host,
                    string hostString => hostString,
                    _ => null
                };

                if (hostName == null)
                {
                    OktaAuthenticator.Logger.WriteWarningEx("Failed to get host name, sender is " + (sender?.GetType().Name ?? "null") + ".");
                    return false;
                }

                // don't let the caller pass in crafted Host Names with subdomains. That way we can do the simplest possible math of canceling off the login.xx.xx part on the host name
                string requestDomain = StandardizeDomain(hostName);
                // This flag is true when the standardized host is not a key in either pinned map.
                // Both the chain validator and the bypass check below depend on that meaning.
                bool isNonOktaDomain = !this.IsValidOktaDomain(requestDomain);

                // Check native chain validation result
                if (!this.chainValidator.ValidateCertificateChain(certificate, chain, isNonOktaDomain))
                {
                    OktaAuthenticator.Logger.WriteWarningEx("Cannot validate certificate chain, validation failed.");
                    return false;
                }

                // Do not do any other check if request domain is not an Okta domain
                if (isNonOktaDomain && this.bypassList.ContainsKey(requestDomain))
                {
                    OktaAuthenticator.Logger.WriteInfoEx($"Hostname {requestDomain} is in the bypass list, bypassing validation...");
                    return true;
                }

                // A new X509Certificate2 is built only when the callback did not already receive
                // one. The using block disposes whichever instance is used, including the
                // caller's.
                var cert2 = certificate as X509Certificate2 ?? new X509Certificate2(certificate);
                using (cert2)
                {
                    // verify the public key
                    // The DNSName is the only part of the host name that should be passed in for validation
                    string dnsName = cert2.GetNameInfo(X509NameType.DnsName, false);
                    // Pinning is keyed on the certificate's DNS name, not the requested host. A
                    // certificate for "x.login.acme.com" is looked up under ".acme.com". A
                    // certificate with no DNS name throws here and is caught, failing validation.
                    string subjectDomain = StandardizeDomain(dnsName);

                    // Exempt entries are compared case-insensitively against the standardized
                    // subject domain, so they also need the leading-dot form.
                    if (this.exemptList?.Any(exempted => exempted.Equals(subjectDomain, StringComparison.OrdinalIgnoreCase)) == true)
                    {
                        OktaAuthenticator.Logger.WriteInfoEx($"Certificate domain {subjectDomain} is exempted, bypassing validation...");
                        return true;
                    }

                    // if we have a pinned key list for the DNSName, check against it
                    var validated = this.CheckPublicKeyAgainstPinnedKeys(cert2, subjectDomain) ||
                        this.CheckPublicKeyAgainstPinnedCertificates(cert2, subjectDomain);

                    if (validated)
                    {
                        return validated;
                    }

                    OktaAuthenticator.Logger.WriteWarningEx($"Certificate domain {subjectDomain} did not match pinned keys/certs, validation failed.");
                    return false;
                }
            }
            catch (Exception ex) when (!ex.IsCritical())
            {
                OktaAuthenticator.Logger.WriteErrorEx(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Add given domain to hostname bypass list, used on test app to connect to test tenants without
        /// having to do a custom build of the SDK for such tenants
        /// </summary>
        /// <param name="requestUri">hostname to bypass</param>
        /// <returns>true if hostname is added successfully, false otherwise</returns>
        /// <remarks>This should not make it to public releases</remarks>
        public bool AddToBypassList(Uri requestUri)
        {
            string hostName = requestUri?.Host;
            // A null Uri or host is rejected before standardization; StandardizeDomain would
            // otherwise throw ArgumentNullException.
            hostName.EnsureNotNull("requestUriHost");
            string bypassedDomain = this.StandardizeDomain(hostName);

            if (this.IsValidOktaDomain(bypassedDomain))
            {
                OktaAuthenticator.Logger.WriteWarningEx("Cannot bypass valid Okta domain " + bypassedDomain);
                return false;
            }

            // Returns false when the domain is already present, because TryAdd does not overwrite.
            // The byte value is unused and only the key matters.
            return this.bypassList.TryAdd(bypassedDomain, 0);
        }

        /// <summary>
        /// Remove given domain from hostname bypass list
        /// </summary>
        /// <param name="requestUri">hostname to remove from bypass list</param>
        /// <returns>true if removed</returns>
        public bool RemoveFromBypassList(Uri requestUri)
        {
            string hostName = requestUri?.Host;
            hostName.EnsureNotNull("requestUriHost");
            string bypassedDomain = StandardizeDomain(hostName);

            // Removal uses the same standardized key as adding, so "a.test.com" removes an entry
            // added as "b.test.com" (both ".test.com").
            var removed = this.bypassList.TryRemove(bypassedDomain, out _);
            if (!removed)
            {
                OktaAuthenticator.Logger.WriteWarningEx($"Could not remove {bypassedDomain} from the bypass list");
            }

            return removed;
        }

        /// <summary>
        /// Compares the Subject Public Key that is in the given Certificate with our own list of pinned certs
        /// </summary>
        /// <param name="cert2">certificate to be validated</param>
        /// <param name="domain">tenant we are comparing against</param>
        /// <returns>true if we have a match</returns>
        private bool CheckPublicKeyAgainstPinnedCertificates(X509Certificate2 cert2, string domain)
        {
            // Throws if no certificate map was supplied. The exception is caught in
            // ValidateConnection and counts as a failure.
            if (!this.pinnedCertificateList.TryGetValue(domain, out var pinnedCertificatesData))
            {
                OktaAuthenticator.Logger.WriteWarningEx($"No pinned certificates found for domain {domain}");
                return false;
            }

            string publicKeyAlgorithm = cert2.GetKeyAlgorithm();
            byte[] publicKey = cert2.GetPublicKey();

            // go through each cert in the list of pinned certificates for this tenant
            foreach (byte[] pinnedCertificateData in pinnedCertificatesData)
            {
                // Each pinned certificate is parsed from its raw bytes on every call and disposed
                // after the comparison.
                using var pinnedCertificate = new X509Certificate2(pinnedCertificateData);

                // if same algorithm and matching public keys, it's a match!
                if (publicKeyAlgorithm == pinnedCertificate.GetKeyAlgorithm() && PublicKeyHelper.IsPublicKeyMatch(publicKeyAlgorithm, pinnedCertificate.GetPublicKey(), publicKey))
                {
                    OktaAuthenticator.Logger.WriteInfoEx($"Certificate match against pinned certs for domain {domain}");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compares the Subject Public Key that is in the given Certificate with our own list of pinned keys
        /// </summary>
        /// <param name="cert2">certificate to be validated</param>
        /// <param name="domain">tenant we are comparing against</param>
        /// <returns>true if we have a match</returns>
        private bool CheckPublicKeyAgainstPinnedKeys(X509Certificate2 cert2, string domain)
        {
            // Throws if no key map was supplied; the caller's catch turns that into a failed
            // validation.
            if (!this.pinnedKeyList.TryGetValue(domain, out var pinnedPublicKeysData))
            {
                OktaAuthenticator.Logger.WriteWarningEx($"No pinned keys found for domain {domain}");
                return false;
            }

            string publicKeyAlgorithm = cert2.GetKeyAlgorithm();
            byte[] publicKey = cert2.GetPublicKey();

            // go through each key in the list of pinned public keys for this tenant
            foreach (byte[] pinnedPublicKeyData in pinnedPublicKeysData)
            {
                // if a match, it's a match!
                if (PublicKeyHelper.IsPublicKeyMatch(publicKeyAlgorithm, publicKey, pinnedPublicKeyData))
                {
                    OktaAuthenticator.Logger.WriteInfoEx($"Key match against pinned keys for domain {domain}");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Standardized the given domain
        /// </summary>
        /// <param name="givenDomain">domain to be standardized</param>
        /// <returns>standard domain, starting with a dot</returns>
        private string StandardizeDomain(string givenDomain)
        {
            if (givenDomain == null)
            {
                throw new ArgumentNullException(nameof(givenDomain));
            }

            // look for the 2nd "." starting at the end. e.g. for subdomain1.subdomain2.login.acme.com we want .acme.com
            // whatever is before that dot doesn't matter

            var last = givenDomain.LastIndexOf('.');
            // No dot, or only a leading dot (for example "com" or ".com"), is rejected as
            // malformed.
            if (last <= 0)
            {
                throw new ArgumentException("Invalid format of domain " + givenDomain);
            }

            var lastsecond = givenDomain.LastIndexOf('.', last - 1);
            if (lastsecond == -1)
            {
                return "." + givenDomain;
            }

            // A second-to-last dot at index 0 means the input is already in standard form.
            if (lastsecond == 0)
            {
                return givenDomain;
            }

            return givenDomain.Substring(lastsecond);
        }

        /// <summary>
        /// Checks if given string is valid okta domain
        /// </summary>
        /// <param name="requestDomain">standardized domain string</param>
        /// <returns>true if is valid</returns>
        private bool IsValidOktaDomain(string requestDomain)
        {
            // Null or empty input is never a pinned domain. OktaDomains rebuilds its array on
            // every call.
            return !string.IsNullOrEmpty(requestDomain) && this.OktaDomains.Any(domain => domain.Equals(requestDomain, StringComparison.OrdinalIgnoreCase));
        }
    }
}
