using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Extensions.Certificate;
using Okta.Devices.SDK.Windows.Native;
using Okta.Devices.SDK.Windows.Native.Interop;

namespace Okta.Devices.SDK.Windows.Extensions.Certificate
{
    /// <summary>
    /// Extensions for X509Certificate2.
    /// </summary>
    public static class WindowsCertificateExtensions
    {
        /// <summary>
        /// Verifies whether the private key associated with the certificate is accessible to the user.
        /// </summary>
        /// <param name="certificate">The target certificate.</param>
        /// <param name="requireSilent">Whether the check should only succeed if the private key can
        /// be accessed without prompting or other interaction.</param>
        /// <param name="identifier">Optional identifier to use for native code.</param>
        /// <returns>True if the private key is accessible; false otherwise.</returns>
        [SuppressMessage("Naming", "CA1720", Justification = "Intentional")]
        public static bool CheckIsPrivateKeyAccessible(
            this X509Certificate2 certificate,
            bool requireSilent,
            string identifier = null)
        {
            if (certificate == null || certificate.Handle == IntPtr.Zero)
            {
                throw new ArgumentException("Invalid certificate", nameof(certificate));
            }

            // When no identifier is given, the thumbprint names the key in native calls, logs and
            // the managed fallback.
            var id = string.IsNullOrEmpty(identifier) ? certificate.Thumbprint : identifier;

            bool returnVal;

            // The native check decides when it can; the managed check runs only when the native
            // call itself fails or returns an unrecognised error.
            if (TryCheckIsPrivateKeyAccessibleNative(certificate, requireSilent, id, out returnVal))
            {
                return returnVal;
            }

            // Reached when the native result is unusable, so accessibility is decided by the
            // managed path alone.
            return certificate.CheckIsPrivateKeyAccessibleManaged(id);
        }

        /// <summary>
        /// Find certificates by common name.
        /// </summary>
        /// <param name="store">The target store.</param>
        /// <param name="commonName">The common name of the certificate owner with optional prefix.</param>
        /// <param name="validOnly">Whether to consider only certificates that pass the default
        /// CAPI or CNG validation.</param>
        /// <returns>Collection of certificates.</returns>
        public static System.Collections.Generic.IEnumerable<X509Certificate2> FindCertificatesByCommonName(
            this X509Store store, string commonName, bool validOnly = true)
        {
            if (store == null)
            {
                throw new ArgumentNullException(nameof(store));
            }

            // An optional "CN=" prefix is dropped before the search; other names are used as
            // given, and a null name passes null to Find.
            return store.Certificates
                .Find(
                    X509FindType.FindBySubjectName,
                    commonName != null && commonName.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)
                        ? commonName.Substring(3)
                        : commonName,
                    validOnly).Cast<X509Certificate2>();
        }

        /// <summary>
        /// Returns whether the native result was conclusive; isAccessible carries the verdict only
        /// when this returns true.
        /// </summary>
        private static bool TryCheckIsPrivateKeyAccessibleNative(
            X509Certificate certificate,
            bool requireSilent,
            string identifier,
            out bool isAccessible)
        {
            // Defaults to inaccessible so every early return reports no access.
            isAccessible = false;

            var result = CryptoLibrary.CheckIsPrivateKeyAccessible(certificate, requireSilent, identifier);

            // A failed native call is not a verdict, so returning false hands the decision to the
            // managed check.
            if (!result.CheckSuccessWithWarning("native private key check for certificate " + identifier))
            {
                OktaAuthenticator.Telemetry.ReportError(
                    $"Failed to check private key accessibility with 0x{result.Result:X8}.");

                return false;
            }

            // A zero result means the key was reached, under the silent rule when requireSilent is
            // set.
            if (result.Result == ErrorCode.SUCCESS)
            {
                isAccessible = true;
                return true;
            }

            // Values outside the known error enum are treated as unexpected and fall through to
            // the managed check.
            if (Enum.IsDefined(typeof(CryptoErrorCode), result.Result))
            {
                switch ((CryptoErrorCode)result.Result)
                {
                    // These known errors are conclusive: the key is treated as inaccessible and no
                    // managed retry is made.
                    case CryptoErrorCode.NteBadKey:
                    case CryptoErrorCode.NteBadKeyset:

                        OktaAuthenticator.Logger.WriteDebugEx(
                            $"Private key check failed for certificate certificate {identifier} because it has no private key 0x{result.Result:X8}");

                        return true;
                    // With requireSilent, a key that would need a prompt counts as inaccessible.
                    case CryptoErrorCode.NteSilentContext:

                        OktaAuthenticator.Logger.WriteDebugEx(
                            $"Private key check failed for certificate certificate {identifier} because the private key cannot be accessed silently 0x{result.Result:X8}");

                        return true;
                    // A device in a bad state is also final, so the managed path is not tried
                    // against it.
                    case CryptoErrorCode.NteDeviceNotReady:

                        OktaAuthenticator.Logger.WriteDebugEx(
                            $"Private key check failed for certificate certificate {identifier} because the TPM is in a bad state 0x{result.Result:X8}");

                        return true;
                }
            }

            OktaAuthenticator.Logger.WriteInfoEx(
                $"Private key check failed for certificate certificate {identifier} with unknown error 0x{result.Result:X8}");

            // Reported to telemetry because this code is not among the recognised outcomes.
            OktaAuthenticator.Telemetry.ReportError(
                $"StoreCertificateFetcher unexpected private key check error 0x{result.Result:X8}.");

            return false;
        }
    }
}
