/*
 * Looks for certificates issued by any of a list of CAs in the personal (My) store. It reads the
 * current user's store first and reads the machine's store only when the user store gives nothing.
 * Each store is opened read-only through UseCertificateStore, which logs and reports non-critical
 * errors instead of throwing, so a failing store just adds no certificates. Matches found by
 * issuer distinguished name are kept only if IsValidCertificate accepts them, and the result is
 * sorted with the newest NotBefore first.
 */
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Extensions.Certificate;
using Okta.Devices.SDK.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Okta.Devices.SDK
{
    public class StoreCertificateFetcher : ICertificateFetcher
    {
        public virtual List<X509Certificate2> GetSigningCertificateIssuedBy(IList<CertificateIssuerInfo> issuers)
        {
            issuers.EnsureNotNull(nameof(issuers));
            List<X509Certificate2> certs = GetSigningCertificatesIssuedBy(StoreLocation.CurrentUser, StoreName.My, issuers);

            // The fallback runs only on an empty result: if the user store has any match, no
            // machine certificates are added.
            if (certs.Count == 0)
            {
                certs = GetSigningCertificatesIssuedBy(StoreLocation.LocalMachine, StoreName.My, issuers);
            }

            return OrderCertificates(certs); ;
        }

        public virtual bool CanAccessPrivateKey(X509Certificate2 certificate, bool requireSilent = false)
        {
            if (certificate == null)
            {
                return false;
            }

            // Hands the check to the extension method, passing the thumbprint as the certificate's
            // short name.
            return certificate.CheckIsPrivateKeyAccessibleManaged(ShortString(certificate));
        }

        protected static string GetIssuerListString<T>(IEnumerable<T> issuers)
        {
            return issuers.ItemsToSingleString("no issuers", ";");
        }

        protected static void UseCertificateStore(StoreName storeName, StoreLocation storeLocation, Action<X509Store> storeAction)
        {
            // A null action returns before any store is opened.
            if (storeAction == null)
            {
                return;
            }

            X509Store store = null;
            try
            {
                store = new X509Store(storeName, storeLocation);
                store.Open(OpenFlags.ReadOnly);
                storeAction.Invoke(store);
            }
            catch (Exception ex) when (!ex.IsCritical())
            {
                OktaAuthenticator.Logger.WriteErrorEx($"Failed to use certificate store {storeName} {storeLocation} with {ex.GetType().Name}: {ex.Message}");
                OktaAuthenticator.Telemetry.ReportError($"Failed to use certificate store {storeName} {storeLocation} with {ex.GetType().Name}", ex);
            }
            finally
            {
                // store is still null when the X509Store constructor threw, hence the
                // null-conditional Close.
                store?.Close();
            }
        }

        protected static string ShortString(X509Certificate2 certificate)
        {
            return certificate.Thumbprint;
        }

        protected List<X509Certificate2> OrderCertificates(IEnumerable<X509Certificate2> certificates)
        {
            // Newest first: a certificate valid from day 20 sorts ahead of one valid from day 10,
            // so a caller taking the first item gets the one whose validity starts latest.
            return certificates.OrderByDescending(x => x.NotBefore).ToList();
        }

        protected IEnumerable<X509Certificate2> GetSigningCertificatesIssuedBy(X509Store store, string issuerName)
        {
            // With validOnly false, Find returns matches without chain checks, and
            // IsValidCertificate applies this class's own rules instead.
            X509Certificate2Collection tmp = store?.Certificates.Find(X509FindType.FindByIssuerDistinguishedName, issuerName, validOnly: false);

            if (tmp == null || tmp.Count <= 0)
            {
                OktaAuthenticator.Logger.WriteInfoEx($"No CA {issuerName} Issued Certs found in {store.Location} store.");
            }

            OktaAuthenticator.Logger.WriteDebugEx($"Total CA {issuerName} Issued Certs in {store.Location} store is {tmp.Count}");

            // The Where filter is lazy, but the caller's AddRange enumerates it at once while the
            // store is still open.
            return tmp.Cast<X509Certificate2>().Where(c => IsValidCertificate(c));
        }

        private List<X509Certificate2> GetSigningCertificatesIssuedBy(StoreLocation storeLocation, StoreName storeName, IList<CertificateIssuerInfo> issuers)
        {
            List<X509Certificate2> possibleCertificates = new List<X509Certificate2>();

            UseCertificateStore(storeName, storeLocation, (X509Store s) =>
            {
                // Issuers are not de-duplicated, so one listed twice contributes its certificates
                // twice. If a store call throws partway through, certificates already added for
                // earlier issuers are kept.
                foreach (CertificateIssuerInfo issuer in issuers)
                {
                    OktaAuthenticator.Logger.WriteDebugEx($"Loading Cert from Store {storeName} StoreLocation {storeLocation} for CA {issuer}");
                    possibleCertificates.AddRange(GetSigningCertificatesIssuedBy(s, issuer.X500DistinguishedName.Name));
                }
            });

            string resultCerts = string.Join(",", possibleCertificates.Select(c => ShortString(c)));

            OktaAuthenticator.Logger.WriteDebugEx(
                $"Found {possibleCertificates.Count} certificates in Store {storeName} StoreLocation {storeLocation} for CA issuers {GetIssuerListString(issuers)} [{resultCerts}]");

            return possibleCertificates;
        }

        private bool IsValidCertificate(X509Certificate2 certificate)
        {
            // Rules are checked in order: no private key, blank subject, not yet valid, expired,
            // then missing DigitalSignature usage. Only the first failing rule is logged.
            if (!certificate.HasPrivateKey)
            {
                OktaAuthenticator.Logger.WriteDebugEx($"Ignoring certificate {ShortString(certificate)} because it has no private key.");
                return false;
            }

            if (String.IsNullOrWhiteSpace(certificate.Subject))
            {
                OktaAuthenticator.Logger.WriteDebugEx($"Ignoring certificate {ShortString(certificate)} because the subject name is empty.");
                return false;
            }

            // Local time, which matches the local-time NotBefore and NotAfter properties being
            // compared.
            DateTime now = DateTime.Now;
            if (DateTime.Compare(certificate.NotBefore, now) > 0)
            {
                OktaAuthenticator.Logger.WriteDebugEx($"Ignoring certificate {ShortString(certificate)} because it is not valid before {certificate.NotBefore}.");
                return false;
            }

            if (DateTime.Compare(certificate.NotAfter, now) < 0)
            {
                OktaAuthenticator.Logger.WriteDebugEx($"Ignoring certificate {ShortString(certificate)} because it is not valid after {certificate.NotAfter}.");
                return false;
            }

            X509KeyUsageExtension keyUsage = certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();

            // A certificate with no key usage extension is rejected too, as is one whose only
            // usage is, for example, KeyEncipherment.
            if (keyUsage == null || (keyUsage.KeyUsages & X509KeyUsageFlags.DigitalSignature) == 0)
            {
                OktaAuthenticator.Logger.WriteDebugEx($"Ignoring certificate {ShortString(certificate)} because it does not have digital signature as allowed key usage.");
                return false;
            }

            return true;
        }
    }
}
