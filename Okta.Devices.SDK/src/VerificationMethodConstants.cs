using System;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Constants and coversions for authentication methods.
    /// </summary>
    public static class VerificationMethodConstants
    {
        /// <summary>
        /// Verification method type <c>signed_nonce</c> for the biometric setup.
        /// </summary>
        public const string MethodTypeSignedNonce = "signed_nonce";

        /// <summary>
        /// Verification method type <c>push</c> for the push methods.
        /// </summary>
        public const string MethodTypePush = "push";

        /// <summary>
        /// Verification method type <c>totp</c> for the totp methods.
        /// </summary>
        public const string MethodTypeTimeBasedOneTimePassword = "totp";

        /// <summary>
        /// "proofOfPossession" for signature
        /// </summary>
        public const string KeyTypeProofOfPossesion = "proofOfPossession";

        /// <summary>
        /// "userVerification" biometrics only
        /// </summary>
        public const string KeyTypeUserVerification = "userVerification";

        /// <summary>
        /// "userVerificationBioOrPin" user has the ability to use a bio or pin or password
        /// </summary>
        public const string KeyTypeUserVerificationBioOrPin = "userVerificationBioOrPin";


        /// <summary>
        /// Gets the AuthenticationMethodType from a string type representation.
        /// </summary>
        /// <param name="typeString"> The type that identifies this method.</param>
        /// <returns>the <see cref="AuthenticationMethodType"/></returns>
        internal static AuthenticationMethodType GetAuthenticationMethodType(string typeString)
        {
            // Matching ignores case, so "PUSH" and "push" both map to Push. Null or unrecognized
            // strings fall through to Unknown.
            if (MethodTypeSignedNonce.Equals(typeString, StringComparison.OrdinalIgnoreCase))
            {
                return AuthenticationMethodType.SignedNonce;
            }

            if (MethodTypePush.Equals(typeString, StringComparison.OrdinalIgnoreCase))
            {
                return AuthenticationMethodType.Push;
            }

            if (MethodTypeTimeBasedOneTimePassword.Equals(typeString, StringComparison.OrdinalIgnoreCase))
            {
                return AuthenticationMethodType.Totp;
            }

            return AuthenticationMethodType.Unknown;
        }
    }
}
