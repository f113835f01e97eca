namespace Okta.Devices.SDK.Credentials
{
    /// <summary>
    /// Key algorithm definitions
    /// </summary>
    public static class KeyAlgorithmNames
    {
        /// <summary>
        /// RSA Key Algorithm Name.
        /// </summary>
        public const string RSA = "RSA";

        /// <summary>
        /// Signature algorithm used by current credential
        /// </summary>
        public const string RS256 = "RS256";

        /// <summary>
        /// SHA256 value
        /// </summary>
        public const string SHA256 = "SHA256";

        /// <summary>
        /// ECDSAP 256 key algorithm
        /// </summary>
        public const string ECDSAP256 = "ECDSA_P256";

        /// <summary>
        /// EC key type
        /// </summary>
        public const string EC = "EC";
    }
}
