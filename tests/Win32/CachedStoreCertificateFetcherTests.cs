/*
 * Builds a certificate fetcher that watches the certificate stores, checks it finds no signing
 * certificate for a random issuer, and disposes it. It then leaves a second fetcher undisposed and
 * forces it through finalization.
 */
using System;
using Okta.Devices.SDK;
using Okta.Devices.SDK.Authenticator.Integrations;
using Okta.Devices.SDK.Serialization;
using Okta.Devices.SDK.Win32;
using Xunit;

namespace Security.Tests.Win32
{
    public class CachedStoreCertificateFetcherTests
    {
        public CachedStoreCertificateFetcherTests()
        {
            OktaAuthenticator.Logger = new InMemoryLogger(100);
        }

        [Fact]
        public void FetcherStartsItsStoreWatchersAndFindsNoCertificateOfAnUnknownIssuer()
        {
            using (var fetcher = new CachedStoreCertificateFetcher(new AuthenticatorPluginConfiguration(null, false)))
            {
                // A GUID in the name ensures no installed certificate matches.
                var issuer = new CertificateIssuerInfo { IssuerDistinguishedName = "CN=Issuer " + Guid.NewGuid().ToString("N") };

                Assert.Empty(fetcher.GetSigningCertificateIssuedBy(new[] { issuer }));
            }

            // A watcher left to the finalizer is what used to end the process.
            new CachedStoreCertificateFetcher(new AuthenticatorPluginConfiguration(null, false));
            // Collecting and waiting for finalizers makes the undisposed fetcher's finalizer run
            // inside this test, so a failure there surfaces here.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
