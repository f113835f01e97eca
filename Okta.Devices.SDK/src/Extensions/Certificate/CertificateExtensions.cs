using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Okta.Devices.SDK.Extensions.Certificate
{
    /// <summary>
    /// Extensions for <see cref="X509Certificate2"/>.
    /// </summary>
    public static class CertificateExtensions
    {
        /// <summary>
        /// Characters escaped with a backslash anywhere in an RFC 4514 attribute value.
        /// </summary>
        private const string EscapedCharacters = "\"+,;<>\\";

        /// <summary>
        /// Gets the subject distinguished name as RFC 4514 writes it: the last RDN first, joined by
        /// commas without spaces, special characters escaped with a backslash instead of quoted.
        /// </summary>
        /// <param name="certificate">The certificate.</param>
        /// <returns>The subject distinguished name.</returns>
        public static string GetRfcCompliantX500DistinguishedSubjectName(this X509Certificate2 certificate)
        {
            certificate.EnsureNotNull(nameof(certificate));

            // One attribute per line, in the order of the encoding, values unquoted.
            var attributes = certificate.SubjectName
                .Decode(X500DistinguishedNameFlags.UseNewLines | X500DistinguishedNameFlags.DoNotUseQuotes | X500DistinguishedNameFlags.DoNotUsePlusSign)
                .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            return string.Join(",", Enumerable.Reverse(attributes).Select(ToRfcAttribute));
        }

        /// <summary>
        /// Checks through the managed API whether the private key of the certificate can be opened.
        /// </summary>
        /// <param name="certificate">The certificate.</param>
        /// <param name="id">The identifier of the certificate used by the caller (its thumbprint by default).</param>
        /// <returns>True if an RSA or ECDSA private key could be opened; false otherwise.</returns>
        public static bool CheckIsPrivateKeyAccessibleManaged(this X509Certificate2 certificate, string id)
        {
            if (certificate == null || !certificate.HasPrivateKey)
            {
                return false;
            }

            try
            {
                using (var rsa = certificate.GetRSAPrivateKey())
                using (var ecdsa = rsa == null ? certificate.GetECDsaPrivateKey() : null)
                {
                    return rsa != null || ecdsa != null;
                }
            }
            catch (CryptographicException)
            {
                // The key exists but cannot be opened, e.g. it belongs to another user or the
                // provider is unavailable.
                return false;
            }
        }

        private static string ToRfcAttribute(string attribute)
        {
            var separator = attribute.IndexOf('=');
            if (separator < 0)
            {
                return attribute;
            }

            // Windows writes stateOrProvinceName as "S" and unknown types as "OID.<oid>"; RFC 4514
            // names them "ST" and "<oid>".
            var type = attribute.Substring(0, separator).Trim();
            type = type == "S" ? "ST" : type.StartsWith("OID.", StringComparison.Ordinal) ? type.Substring(4) : type;

            var value = attribute.Substring(separator + 1);
            var builder = new StringBuilder(type).Append('=');
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                if (EscapedCharacters.IndexOf(c) >= 0 || (i == 0 && (c == '#' || c == ' ')) || (i == value.Length - 1 && c == ' '))
                {
                    builder.Append('\\');
                }

                builder.Append(c);
            }

            return builder.ToString();
        }
    }
}
