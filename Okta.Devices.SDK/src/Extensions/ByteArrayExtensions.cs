using System;
using System.Globalization;
using System.Text;

namespace Okta.Devices.SDK.Extensions
{
    /// <summary>
    /// Extensions for byte array.
    /// </summary>
    public static class ByteArrayExtensions
    {
        /// <summary>
        /// Converts the byte array into an readable hex string.
        /// </summary>
        /// <param name="data">The data array.</param>
        /// <returns>The string.</returns>
        public static string ToHexString(this byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // Each byte becomes exactly two uppercase hex digits, so the buffer is presized to
            // twice the byte count; for example, {0x0A, 0xFF} gives "0AFF".
            var builder = new StringBuilder(data.Length * 2);

            foreach (var b in data)
            {
                builder.AppendFormat(CultureInfo.InvariantCulture, "{0:X2}", b);
            }

            return builder.ToString();
        }
    }
}
