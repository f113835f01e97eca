using System;

namespace Okta.Devices.SDK.Extensions.User
{
    /// <summary>
    /// Matching of user login hints.
    /// </summary>
    public static class UserExtensions
    {
        private const char EmailSeparator = '@';

        /// <summary>
        /// Gets whether the login hint is an email address equal, ignoring case, to the other one.
        /// </summary>
        /// <param name="loginHint">The login hint.</param>
        /// <param name="other">The login hint to compare with.</param>
        /// <returns>True if both are the same email address.</returns>
        public static bool IsFullEmailMatch(this string loginHint, string other)
        {
            return !string.IsNullOrEmpty(loginHint)
                && loginHint.IndexOf(EmailSeparator) > 0
                && string.Equals(loginHint, other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets whether the short name, the part of the login hint before '@', equals the other
        /// login hint, ignoring case.
        /// </summary>
        /// <param name="loginHint">The login hint, usually an email address.</param>
        /// <param name="shortName">The short name to compare with.</param>
        /// <returns>True if the short name matches.</returns>
        public static bool IsShortNameMatch(this string loginHint, string shortName)
        {
            if (string.IsNullOrEmpty(loginHint) || string.IsNullOrEmpty(shortName))
            {
                return false;
            }

            var separatorIndex = loginHint.IndexOf(EmailSeparator);
            var loginShortName = separatorIndex < 0 ? loginHint : loginHint.Substring(0, separatorIndex);

            return string.Equals(loginShortName, shortName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
