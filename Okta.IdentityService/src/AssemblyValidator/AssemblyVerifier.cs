/*
 * Checks a calling client's executable before it is served, by two independent methods that each
 * throw instead of returning a result. VerifyAssemblyLocation requires the path to exist and to
 * equal LogonUI.exe in the system directory. VerifyAssemblySignature asks a native verifier for
 * the file's signing certificate and accepts it only if its public key matches the certificate
 * embedded here. Both checks share the same existence test and log before throwing, so any
 * exception means rejection. The embedded certificate is parsed at most once per process and
 * shared by all instances.
 */
using Okta.DeviceAccess.Core.Helpers;
using Okta.Devices.SDK;
using Okta.Devices.SDK.Extensions;
using Okta.IdentityService.Interop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Okta.IdentityService.AssemblyValidator
{
    public class AssemblyVerifier : IAssemblyVerifier
    {
        /// <summary>
        /// Code signing certificate.
        /// </summary>
        private const string OktaCodeSigningCertificate =
            @"MIIHXzCCBUegAwIBAgIQDqgNBeeiJHzhtzSGhFvtMzANBgkqhkiG9w0BAQsFADBp
                                            MQswCQYDVQQGEwJVUzEXMBUGA1UEChMORGlnaUNlcnQsIEluYy4xQTA/BgNVBAMT
                                            OERpZ2lDZXJ0IFRydXN0ZWQgRzQgQ29kZSBTaWduaW5nIFJTQTQwOTYgU0hBMzg0
                                            IDIwMjEgQ0ExMB4XDTIyMDMxMDAwMDAwMFoXDTI1MDYwNjIzNTk1OVowZDELMAkG
                                            A1UEBhMCVVMxEzARBgNVBAgTCkNhbGlmb3JuaWExFjAUBgNVBAcTDVNhbiBGcmFu
                                            Y2lzY28xEzARBgNVBAoTCk9rdGEsIEluYy4xEzARBgNVBAMTCk9rdGEsIEluYy4w
                                            ggIiMA0GCSqGSIb3DQEBAQUAA4ICDwAwggIKAoICAQC4DJYrxv2fEdmd1f+rsCQd
                                            Bo2hQ5R2qvbGJLLgqgMBcfKbM3mZafhtPhYM0qtPSvc6i5UNiLwwBYwzHcfi5ce1
                                            wj6YZsgV4G+ywRpITALn05DOyoW1ZJyam8snJkf7FwhWgsyECJT2Y3tE2guCIpFW
                                            7gwHZMZuh3cKsHRDUSNw67V9DZ0chP5IHlJsl48+6a8nPbil90tmaL7WhxwhZxEo
                                            JbbOvWZWkztjSxg8P1JACh6o4ORBPiNudXavKjWg/iBPWwHYstZQhvhIFBvkEf58
                                            FHDdZSkm1CEmyxBoA96pAs0v5l7f+0BIuU/3EcXDwB4na0obm3q+/p2PzLUrhWON
                                            voMxEMp1qRKkKsQtavqD9AX4FTexQQlLPu/KkNklQfZaMOYrmQ3HOWMxLQW/Yvua
                                            T+Wp3Vhwmi0OL4WlmPZt/eeOW2NM9zK9rn+CycW48AcVwGwfKDmOcx5qe0dHwGll
                                            py1pU049W+NeZMpAny5ns3RE/nggYYtxlWM23UUC+R1z2oOqnuwdl4JjeMwXBTK1
                                            shr22oD2eXk6ZH3sJSBOvf9c6arPm+vjkjbltJqaJ+eu3oAAUTXA5uD4QnezT5UM
                                            tMRmw8wZX5pPZ9SO+fkhoJKq/FGq9bPgnlf7H/XMSP0mehd56Hom8paB86TsinyT
                                            u/SC+xJrSnXas7fZXQG0bwIDAQABo4ICBjCCAgIwHwYDVR0jBBgwFoAUaDfg67Y7
                                            +F8Rhvv+YXsIiGX0TkIwHQYDVR0OBBYEFBxHuEbYWCgQ74B6P4bgvcmuhSvtMA4G
                                            A1UdDwEB/wQEAwIHgDATBgNVHSUEDDAKBggrBgEFBQcDAzCBtQYDVR0fBIGtMIGq
                                            MFOgUaBPhk1odHRwOi8vY3JsMy5kaWdpY2VydC5jb20vRGlnaUNlcnRUcnVzdGVk
                                            RzRDb2RlU2lnbmluZ1JTQTQwOTZTSEEzODQyMDIxQ0ExLmNybDBToFGgT4ZNaHR0
                                            cDovL2NybDQuZGlnaWNlcnQuY29tL0RpZ2lDZXJ0VHJ1c3RlZEc0Q29kZVNpZ25p
                                            bmdSU0E0MDk2U0hBMzg0MjAyMUNBMS5jcmwwPgYDVR0gBDcwNTAzBgZngQwBBAEw
                                            KTAnBggrBgEFBQcCARYbaHR0cDovL3d3dy5kaWdpY2VydC5jb20vQ1BTMIGUBggr
                                            BgEFBQcBAQSBhzCBhDAkBggrBgEFBQcwAYYYaHR0cDovL29jc3AuZGlnaWNlcnQu
                                            Y29tMFwGCCsGAQUFBzAChlBodHRwOi8vY2FjZXJ0cy5kaWdpY2VydC5jb20vRGln
                                            aUNlcnRUcnVzdGVkRzRDb2RlU2lnbmluZ1JTQTQwOTZTSEEzODQyMDIxQ0ExLmNy
                                            dDAMBgNVHRMBAf8EAjAAMA0GCSqGSIb3DQEBCwUAA4ICAQAnXIG8EflhKts6IYVi
                                            By/o4p5yEMQJosTJ1nxX8EA/Vvf353BSFN14Vlm71TnQElbUdxMSjOmq8WXnPUeY
                                            ID+Oac5tHrVXsCzeENuzK4YPhPLpSj9w57Fnnzh8LbojJetsCTdDnBgjcWWFq9nJ
                                            +c5IwZJLP1v6/XPEyRsD2VOc7pS/FTeXrP9a5dcn7b0g5Tyd5DTt1xNx1YVreGoG
                                            b44JAPwHBH4l7nWwFIDIUP4llJFYsgkQytb76hVhXQoaGHrhodSMLJzekglGgrGL
                                            SN9eN/6KoncPIMuTUlAImDv7N3lQFKk6X2Bp3GbpR8lPFHKTIoDcs65d/mRIZorR
                                            +tPJj7uMinJ7BlNNfDYesfUL3YGgBeEh/HfVhm/OGO1VH+/nZNbkMNQq1O/YwSiA
                                            B8hdskV+X3zJszKC6D5TctBefTGjObJZHeMg189EhBDscxa/x4AELVtuOVoBMfJf
                                            KIebTDW8xBWwzMdu+rOAG3S8/BC+i9Cxp3bikdP+goL7YLKAbZ3nFFrrQekwP2Ep
                                            AOm1MCAioJ5a5pgh7yZFnyP2Ty3F8//sjxGINKuxnXmAz4fHSrEn6qkkdEJ6o00A
                                            /q15NCl8Bt2IMzuCE3NVr2M47b/vh0z6ShPHJQusFAJSKVlGqdTmF+ZampU6KS5K
                                            fVVtpYhp9D6txn7yJEHSi67F2Q==";

        /// <summary>
        /// Parsed on first access to Value, not at type load, so malformed data would only surface
        /// on the first signature check. Lazy's default mode makes that first parse thread-safe and
        /// caches the instance.
        /// </summary>
        private static Lazy<X509Certificate2> signingCertifiate2
            = new Lazy<X509Certificate2>(() => new X509Certificate2(Convert.FromBase64String(OktaCodeSigningCertificate)));

        /// <summary>
        /// Computed once when the type initializes, e.g. C:\Windows\system32\LogonUI.exe when
        /// SystemDirectory is C:\Windows\system32.
        /// </summary>
        private static string winLogonUIFilePath = Path.Combine(Environment.SystemDirectory, "LogonUI.exe");
        private readonly ILogger logger;

        public AssemblyVerifier(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Verify Assembly to ensure it is called from Windows Winlogon process
        /// </summary>
        /// <param name="filePath">Full File Path of the client calling the process</param>
        public void VerifyAssemblyLocation(string filePath)
        {
            // Runs first so that null, blank or missing paths throw ArgumentNullException or
            // FileNotFoundException; without it a null path would fail with NullReferenceException
            // on Equals.
            VerifyFileExistence(filePath);
            // Exact whole-path match, ignoring case only: "c:\WINDOWS\System32\logonui.exe"
            // passes, but a relative path, an 8.3 short name or any other spelling of the same
            // file is rejected.
            if (!filePath.Equals(winLogonUIFilePath, StringComparison.OrdinalIgnoreCase))
            {
                logger.WriteErrorEx($"Only CredentialProvider is allowed to call. CallerPath: {filePath} is incorrect.");
                throw new Exception($"Only CredentialProvider is allowed to call. CallerPath: {filePath} is incorrect.");
            }
        }

        /// <summary>
        /// Verify that the assembly is signed with the expected code signing certificate
        /// </summary>
        /// <param name="filePath">Full File Path of the client calling the process</param>
        public void VerifyAssemblySignature(string filePath)
        {
            // Returns before the existence check too, so in debug mode even a missing or empty
            // path is accepted.
            if (Extensions.IsDebugMode)
            {
                logger.WriteWarningEx("In debug mode, client validation is being bypassed");
                return;
            }

            VerifyFileExistence(filePath);

            // The returned certificate is used without a null check, so the native verifier is
            // expected to throw rather than return null for unsigned or invalid files.
            X509Certificate2 signingCertificate = NativeFileVerifierInterop.VerifyAndGetSigningCertificate(filePath);
            logger.WriteInfoEx($"{filePath} is signed by Certificate {signingCertificate.Subject}");

            // Only raw public key bytes are compared, not thumbprint, subject or validity period,
            // so any certificate carrying the same key passes. Any over the list accepts the first
            // matching key.
            if (!GetCodeSigningCertificates()
                .Any(x => signingCertificate.GetPublicKey().SequenceEqual<byte>(x.GetPublicKey())))
            {
                // The subject is logged earlier and the whole certificate here, so failure logs
                // show which signer was rejected.
                logger.WriteErrorEx("ValidateFileSignature", string.Format("{0} Failed Signing verification. SigningCert: {1}", filePath, signingCertificate));
                throw new Exception("SigningCert " + signingCertificate.ToString() + " didn't match expected certificate. File " + filePath);
            }
        }

        /// <summary>
        /// Iterator with a single entry; each enumeration reads the shared lazy value, so the
        /// certificate is still parsed only once.
        /// </summary>
        private static IEnumerable<X509Certificate2> GetCodeSigningCertificates()
        {
            yield return signingCertifiate2.Value;
        }

        private void VerifyFileExistence(string filePath)
        {
            // Whitespace-only strings are rejected too, yet still reported as
            // ArgumentNullException.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                logger.WriteWarningEx($"FilePath is null or empty.");
                throw new ArgumentNullException(nameof(filePath));
            }

            // File.Exists also returns false when the caller lacks permission to see the file,
            // which is reported here as not found.
            if (!File.Exists(filePath))
            {
                logger.WriteWarningEx($"{filePath} not found. Assembly cannot be verified.");
                throw new FileNotFoundException(filePath);
            }
        }
    }
}
