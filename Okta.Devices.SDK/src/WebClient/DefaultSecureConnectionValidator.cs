/*
 * Decides whether a TLS server certificate is accepted. It rejects the connection, logging a
 * warning each time, if the certificate or chain is missing, if the platform reports any SSL
 * policy error, or if the injected chain validator rejects the chain. The bypass list methods
 * report false without storing anything.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK.WebClient
{
    public class DefaultSecureConnectionValidator : ISecureConnnectionValidator
    {
        internal readonly ICertificateChainValidator ChainValidator;

        public DefaultSecureConnectionValidator(ICertificateChainValidator chainValidator)
        {
            ChainValidator = chainValidator;
        }

        public bool AddToBypassList(Uri requestUri)
        {
            // Doesn't support any whitelist by default, return false;
            return false;
        }

        public bool RemoveFromBypassList(Uri requestUri)
        {
            // Doesn't support any whitelist by default, return false;
            return false;
        }

        /// <summary>
        /// The checks run in order and return at the first failure. The sender is not used.
        /// </summary>
        public virtual bool ValidateConnection(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            if (certificate == null || chain == null)
            {
                OktaAuthenticator.Logger.WriteWarningEx("Certificate or chain is null, validation failed.");
                return false;
            }

            if (sslPolicyErrors != SslPolicyErrors.None)
            {
                OktaAuthenticator.Logger.WriteWarningEx($"SSL Policy Error during validation: {sslPolicyErrors}, validation failed.");
                return false;
            }

            // Runs only after the platform has reported no policy errors, so it adds to the
            // platform checks rather than replacing them.
            if (!ChainValidator.ValidateCertificateChain(certificate, chain, true))
            {
                OktaAuthenticator.Logger.WriteWarningEx("Cannot validate certificate chain, validation failed.");
                return false;
            }

            return true;
        }
    }
}
