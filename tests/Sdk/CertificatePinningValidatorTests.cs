/*
 * Builds a pinning validator whose only pin is the public key of one fixed certificate. It checks
 * that a certificate with that key passes while a certificate with the same name and a different
 * key fails. Chain checking is replaced by a validator that always agrees, and no policy errors
 * are passed, so each result rests on the pin comparison alone.
 */
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Okta.Devices.SDK;
using Okta.Devices.SDK.WebClient;
using Okta.Devices.SDK.Windows.WebClient;
using Xunit;

namespace Security.Tests.Sdk
{
    public class CertificatePinningValidatorTests
    {
        private const string Host = "login.acme.com";

        /// <summary>
        /// Two self-signed certificates for CN=login.acme.com with different RSA keys (Mono has
        /// no CertificateRequest to make them at run time).
        /// </summary>
        private const string PinnedCertificate = "MIICEDCCAXmgAwIBAgIUL5Aj+sXtqnAyECi46mrJ+davG2MwDQYJKoZIhvcNAQELBQAwGTEXMBUGA1UEAwwObG9naW4uYWNtZS5jb20wIBcNMjYxMjEzMjAxNjE4WhgPMjEyNjExMTkyMDE2MThaMBkxFzAVBgNVBAMMDmxvZ2luLmFjbWUuY29tMIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQDV8l9f568wNA1GgXgeorJngW6mG7imJl6WIBnThtXJzC9yAfXkbLjJISnDgBcQ6JZHj/uc+ULATQDmqjZCCt40xvPituSmqGW0kJfwRtWEnoSI1nSXd63JpCivV52tv+OrlTxlnC3VIkskhhbgbFOqpn+JKIbQdh7KaP/DEmqWlwIDAQABo1MwUTAdBgNVHQ4EFgQUmgTm0AxfKco+EzT1Yi7toe3j5gMwHwYDVR0jBBgwFoAUmgTm0AxfKco+EzT1Yi7toe3j5gMwDwYDVR0TAQH/BAUwAwEB/zANBgkqhkiG9w0BAQsFAAOBgQAYCeoUatp3B5g6ti1zM9SVXgIWdmQp9vt8nkaWWmxhCG58651QYXWNX/GaXQcZP1XNVEBMB8FIbnRSG+pjPo7IZ819R5MRO+yaPpeyliff2+iGB5GOL4F9jrROssocShJFHBkglxqzvvSxWsHKHGw13X5/St70A/n+33WNt94fYg==";

        private const string OtherCertificate = "MIICEDCCAXmgAwIBAgIUU5YbVuiuOVopLKG1arP505GGcuEwDQYJKoZIhvcNAQELBQAwGTEXMBUGA1UEAwwObG9naW4uYWNtZS5jb20wIBcNMjYxMjEzMjAxNjE5WhgPMjEyNjExMTkyMDE2MTlaMBkxFzAVBgNVBAMMDmxvZ2luLmFjbWUuY29tMIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQCmRnfaAi1geJ7dtQoZWeLjIiSfNXP/zlAEYHjVoasUBFJNZWLxvvHIB3LBpac3OZ3P8Lu6a6tMYvQ0IbV2Rp1Q481z5rgw1RoRJE9ZLlUDv9eIKLv41Vvdyib6E4R+4TvBGCHWR+D0r5MDSeqGzhnuHihPu/XJQiRr5L8b+nfC1QIDAQABo1MwUTAdBgNVHQ4EFgQUxkPK6FXi/apqOaGYpmDvV6qh3powHwYDVR0jBBgwFoAUxkPK6FXi/apqOaGYpmDvV6qh3powDwYDVR0TAQH/BAUwAwEB/zANBgkqhkiG9w0BAQsFAAOBgQBZbepSYyDWWqf9YuMeScUyNFLaWg99rWw2hI6/sAcSrz9TqSe0Kwp3L0yd2Ks5Pg1ugOxJ08xmGhyORXrl77Yl0C8kWEvKyI4s1jhZa9PzhgwVBcXxQ2MmxV7PPwsjnT41bhTYtZk9eWennOWm2LJbykEgFUZNVWSKCY8nNqr8xg==";

        public CertificatePinningValidatorTests()
        {
            // xUnit builds a new instance for each test, so every test starts with a static logger
            // that drops every message.
            OktaAuthenticator.Logger = new NullLogger();
        }

        [Fact]
        public void CertificateWithPinnedKeyIsAccepted()
        {
            // GetPublicKey returns only the subject public key bytes, so the pin ignores every
            // other part of the certificate.
            var validator = CreateValidator(Load(PinnedCertificate).GetPublicKey());

            // The chain is never built; the trusting chain validator ignores it.
            Assert.True(validator.ValidateConnection(Host, Load(PinnedCertificate), new X509Chain(), SslPolicyErrors.None));
        }

        [Fact]
        public void CertificateWithAnotherKeyIsRejected()
        {
            var validator = CreateValidator(Load(PinnedCertificate).GetPublicKey());

            // Subject and host match the pinned certificate, so only the differing key can cause
            // the rejection.
            Assert.False(validator.ValidateConnection(Host, Load(OtherCertificate), new X509Chain(), SslPolicyErrors.None));
        }

        private static CertificatePinningValidator CreateValidator(byte[] pinnedKey)
        {
            // The pin is stored under a leading-dot domain suffix, which the acceptance test
            // expects to cover the test host.
            return new CertificatePinningValidator(
                new TrustingChainValidator(),
                new Dictionary<string, byte[][]> { { ".acme.com", new[] { pinnedKey } } },
                new Dictionary<string, byte[][]>(),
                new string[0]);
        }

        private static X509Certificate2 Load(string certificate)
        {
            // Each call decodes a new certificate from the base64 DER bytes, so pin matching
            // cannot rely on object identity.
            return new X509Certificate2(Convert.FromBase64String(certificate));
        }

        /// <summary>
        /// The platform's chain check is not what these tests are about.
        /// </summary>
        private sealed class TrustingChainValidator : ICertificateChainValidator
        {
            public bool ValidateCertificateChain(X509Certificate cert, X509Chain chain, bool bypassLeafCertRevocation = false) => true;
        }

        private sealed class NullLogger : ILogger
        {
            public void WriteInfo(string component, string message) { }

            public void WriteWarning(string component, string message) { }

            public void WriteError(string component, string message) { }

            public void WriteDebug(string component, string message) { }
        }
    }
}
