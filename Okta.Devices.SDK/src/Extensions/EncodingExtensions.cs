using System;
using System.Security.Cryptography;
using System.Text;

namespace Okta.Devices.SDK.Extensions
{
    /// <summary>
    /// Extension methods to help handle base 64 encoding.
    /// </summary>
    public static class EncodingExtensions
    {
        private static readonly System.Text.RegularExpressions.Regex HtmlTagCharacters = new System.Text.RegularExpressions.Regex(@"[\>\<]+", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Singleline);

        /// <summary>
        /// Encode the byte array as a base 64 string.
        /// </summary>
        /// <param name="bytes">The bytes to Encode.</param>
        /// <returns>A base 64 encoding string.</returns>
        public static string ToBase64NoPadding(this byte[] bytes)
        {
            // Only the trailing '=' padding is removed; '+' and '/' are kept, so the result is not
            // URL-safe.
            return Convert.ToBase64String(bytes).Replace("=", string.Empty);
        }

        /// <summary>
        /// Decode a base 64 string into its bytes array.
        /// </summary>
        /// <param name="encoded">The string to decode.</param>
        /// <returns>A byte array.</returns>
        public static byte[] FromBase64(this string encoded)
        {
            ValidationExtensions.EnsureNotNull(encoded, nameof(encoded));

            // The padding is restored to a multiple of four before decoding. For example, a length
            // of 22 has remainder 2, so it is padded to 24 with "==". A length with remainder 1 is
            // still invalid and throws FormatException.
            int padRem = encoded.Length % 4;
            if (padRem != 0)
            {
                encoded = encoded.PadRight(encoded.Length - padRem + 4, '=');
            }

            return ConvertFromBase64String(encoded);
        }

        /// <summary>
        /// Encode the byte array as a base 64 string.
        /// </summary>
        /// <param name="bytes">The byte array.</param>
        /// <returns>A base 64 encoded url safe string.</returns>
        public static string ToUrlSafeBase64NoPadding(this byte[] bytes)
        {
            return Convert.ToBase64String(bytes).ToUrlSafeNoPadding();
        }

        /// <summary>
        /// Encode the byte array as a base 64 string.
        /// </summary>
        /// <param name="base64String">The byte array.</param>
        /// <returns>A base 64 encoded url safe string.</returns>
        public static string ToUrlSafeNoPadding(this string base64String)
        {
            ValidationExtensions.EnsureNotNull(base64String, nameof(base64String));
            return base64String.Replace("+", "-").Replace("/", "_").Replace("=", string.Empty);
        }

        /// <summary>
        /// Decodes bytes from Base 64 string.
        /// </summary>
        /// <param name="encoded">The string to decode.</param>
        /// <returns>A byte array.</returns>
        public static byte[] FromUrlSafeBase64(this string encoded)
        {
            ValidationExtensions.EnsureNotNull(encoded, nameof(encoded));

            // The URL-safe alphabet is mapped back to the standard one before padding, because
            // Convert.FromBase64String accepts only '+' and '/'.
            encoded = encoded.Replace("-", "+");
            encoded = encoded.Replace("_", "/");

            int padRem = encoded.Length % 4;
            if (padRem != 0)
            {
                encoded = encoded.PadRight(encoded.Length - padRem + 4, '=');
            }

            return ConvertFromBase64String(encoded);
        }

        /// <summary>
        /// Creates a sha256 hash.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>Thebyte array sha 256.</returns>
        public static byte[] CreateSha256Hash(this byte[] data)
        {
            using (var sha = new SHA256CryptoServiceProvider())
            {
                return sha.ComputeHash(data);
            }
        }

        /// <summary>
        /// Creates a sha256 hash.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>The byte array sha 256.</returns>
        public static byte[] CreateSha256Hash(this string data)
        {
            return Encoding.UTF8.GetBytes(data).CreateSha256Hash();
        }

        internal static string RemoveHtmlTagsFromString(this string value)
        {
            // Each run of '<' or '>' characters is replaced by a single underscore; for example,
            // "a<<b>" becomes "a_b_".
            return HtmlTagCharacters.Replace(value, "_");
        }

        private static byte[] ConvertFromBase64String(string encoded)
        {
            try
            {
                return Convert.FromBase64String(encoded);
            }
            catch (FormatException)
            {
                // The bad input is logged at debug level and the original exception is rethrown
                // unchanged.
                OktaAuthenticator.Logger.WriteDebugEx("Invalid Base64 string " + encoded);
                throw;
            }
        }
    }
}
