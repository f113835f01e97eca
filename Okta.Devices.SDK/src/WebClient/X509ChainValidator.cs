/*
 * Validates a server certificate chain by rebuilding it under its own policy: revocation is first
 * checked offline across the entire chain, and if the only failures are revocation-related the
 * build is retried online. When that still fails with only revocation errors and the caller asked
 * to bypass them, the chain is accepted anyway, with an error sent to telemetry if the certificate
 * does carry CRL or AIA data. Every outcome is logged with the certificate subject.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK.WebClient
{
    public class X509ChainValidator : ICertificateChainValidator
    {
        private static readonly string CRLDistributionPointsOid = "2.5.29.31";
        private static readonly string AuthorityInformationAccessOid = "1.3.6.1.5.5.7.1.1";

        /// <summary>
        /// Policy defaults copied into each fresh X509ChainPolicy; the public constructor sets no
        /// extra verification flags, offline revocation and whole-chain revocation scope.
        /// </summary>
        private X509VerificationFlags defaultVerificationFlags;
        private X509RevocationMode defaultRevocationMode;
        private X509RevocationFlag defaultRevocationFlag;

        private ILogger logger;

        /// <summary>
        /// Creates net Chain Validator with default settings
        /// </summary>
        public X509ChainValidator(ILogger logger)
        {
            defaultVerificationFlags = X509VerificationFlags.NoFlag;
            defaultRevocationFlag = X509RevocationFlag.EntireChain;
            defaultRevocationMode = X509RevocationMode.Offline;
            this.logger = logger;
        }

        /// <summary>
        /// Lets callers inside the assembly pick the verification flags, revocation mode and
        /// revocation scope instead of the defaults.
        /// </summary>
        internal X509ChainValidator(X509VerificationFlags verificationFlags, X509RevocationMode revocationMode, X509RevocationFlag revocationFlag, ILogger logger)
        {
            defaultVerificationFlags = verificationFlags;
            defaultRevocationFlag = revocationFlag;
            defaultRevocationMode = revocationMode;
            this.logger = logger;
        }

        /// <summary>
        /// Validates a given certificate chain.
        /// </summary>
        /// <param name="cert"></param>
        /// <param name="chain"></param>
        /// <param name="bypassLeafCertRevocation">True if we want to accept the chain when only revocation status could not be determined</param>
        /// <returns>True if chain is validated, else false</returns>
        public bool ValidateCertificateChain(X509Certificate cert, X509Chain chain, bool bypassLeafCertRevocation = false)
        {
            cert.EnsureNotNull(nameof(cert));
            chain.EnsureNotNull(nameof(chain));

            this.logger.WriteInfoEx($"Validating certificate chain for {cert.Subject}");

            // A new policy per call means the online fallback below never carries into later
            // validations.
            var chainPolicy = new X509ChainPolicy()
            {
                RevocationMode = defaultRevocationMode,
                RevocationFlag = defaultRevocationFlag,
                VerificationFlags = defaultVerificationFlags,
            };

            var (result, chainStatus) = BuildChain(chain, chainPolicy);

            // If fails by setting revocation mode to offline, we should try again with revocation mode set to online (AIA/CRL fetch)
            if (!result && CheckChainStatusHasOnlyRevocationErrors(chainStatus))
            {
                this.logger.WriteInfoEx($"Offline revocation check failed, fallback to online revocation check.");
                chainPolicy.RevocationMode = X509RevocationMode.Online;
                (result, chainStatus) = BuildChain(chain, chainPolicy);
            }

            if (!result)
            {
                var isOnlyRevoked = CheckChainStatusHasOnlyRevocationErrors(chainStatus);

                // When bypass is requested and only revocation errors remain, the chain is accepted;
                // a failure is reported only if the certificate does carry revocation data (aia or crl)
                if (bypassLeafCertRevocation & isOnlyRevoked)
                {
                    if (!CheckCertificateDoesNotHaveRevocationInfo(cert as X509Certificate2))
                    {
                        OktaAuthenticator.Telemetry.WriteErrorEx("Chain validation failed to get revocation status: " + GetChainStatusErrors(chainStatus));
                    }

                    result = true;
                }
                else
                {
                    this.logger.WriteErrorEx($"Chain validation failed due to the following error(s): " + GetChainStatusErrors(chainStatus));
                }
            }

            this.logger.WriteInfoEx($"Cert chain validation for {cert.Subject} {(result ? "succeeded" : "failed")}.");
            return result;
        }

        /// <summary>
        /// True when every status entry is OfflineRevocation or RevocationStatusUnknown; an empty
        /// array also yields true. Example: statuses {RevocationStatusUnknown, OfflineRevocation}
        /// give true, while adding NotTimeValid gives false.
        /// </summary>
        private bool CheckChainStatusHasOnlyRevocationErrors(X509ChainStatus[] chainStatus)
        {
            return !chainStatus.Where(c => c.Status != X509ChainStatusFlags.OfflineRevocation && c.Status != X509ChainStatusFlags.RevocationStatusUnknown).Any();
        }

        /// <summary>
        /// Builds a new chain from the given chain's first element, so the caller's chain object is
        /// only read, never rebuilt; the new chain's status array is returned with the result.
        /// </summary>
        private (bool, X509ChainStatus[]) BuildChain(X509Chain chain, X509ChainPolicy x509ChainPolicy)
        {
            using (var tChain = new X509Chain())
            {
                tChain.ChainPolicy = x509ChainPolicy;

                var elements = chain.ChainElements;

                // Every element except the last goes into the policy's extra store as building
                // material; for a leaf, intermediate, root chain of 3 that is the leaf and
                // intermediate, so the root is not supplied here.
                for (int i = 0; i < elements.Count - 1; i++)
                {
                    tChain.ChainPolicy.ExtraStore.Add(elements[i].Certificate);
                }

                // Index 0 assumes the given chain holds at least one element.
                var result = tChain.Build(elements[0].Certificate);
                var chainStatus = tChain.ChainStatus;

                return (result, chainStatus);
            }
        }

        /// <summary>
        /// Looks up the two extensions by OID; true only when neither is present.
        /// </summary>
        private bool CheckCertificateDoesNotHaveRevocationInfo(X509Certificate2 cert)
        {
            return cert.Extensions[CRLDistributionPointsOid] == null && cert.Extensions[AuthorityInformationAccessOid] == null;
        }

        /// <summary>
        /// One line per status, flag name then its description, for the failure logs.
        /// </summary>
        private string GetChainStatusErrors(X509ChainStatus[] chainStatus)
        {
            var sb = new StringBuilder();
            foreach (var c in chainStatus)
            {
                sb.AppendLine($"{c.Status}: {c.StatusInformation}");
            }
            return sb.ToString();
        }
    }
}
