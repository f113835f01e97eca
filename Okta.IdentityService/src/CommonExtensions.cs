/*
 * Extension guards that throw when a value is missing, passing the given argument name as the
 * exception message.
 */
using System;

namespace Okta.IdentityService
{
    internal static class CommonExtensions
    {
        public static void AssertNotNull(this object o, string argumentName)
        {
            if (o == null)
            {
                throw new NullReferenceException(argumentName);
            }
        }

        public static void AssertNotNullOrEmpty(this string o, string argument)
        {
            // Whitespace-only strings fail as well as null and empty ones.
            if (string.IsNullOrWhiteSpace(o))
            {
                throw new ArgumentException(argument);
            }
        }
    }
}
