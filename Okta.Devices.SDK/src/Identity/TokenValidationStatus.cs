namespace Okta.Devices.SDK.Identity
{
    /// <summary>
    /// Enum representing detailed validation error states
    /// </summary>
    public enum TokenValidationStatus
    {
        /// <summary>
        /// Unknown status
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Validation succeeded for the supplied token.
        /// </summary>
        Success,
        
        /// <summary>
        /// Token is of an unexpected format
        /// </summary>
        InvalidFormat,

        /// <summary>
        /// Input payload is invalid.
        /// </summary>
        InvalidPayload,

        /// <summary>
        /// Any other error
        /// </summary>
        CannotValidate,

        /// <summary>
        /// Token was signed using unknown algorithm
        /// </summary>
        UnsupportedSignatureAlgorithm,

        /// <summary>
        /// Token was signed using unknown/unsupported key. Maps to Key Identifier.
        /// </summary>
        UnknownSigningKey,

        /// <summary>
        /// Input payload signature is untrusted.
        /// </summary>
        InvalidSignature,
        
        /// <summary>
        /// Token has not been accepted yet since the iat thumbprint is in the future.
        /// </summary>
        NotYetValid,

        /// <summary>
        /// Validity thumbprint has been expired, no longer valid.
        /// </summary>
        AlreadyExpired,

        /// <summary>
        /// Invalid allotted validity time span.
        /// </summary>
        InvalidValidity,

        /// <summary>
        /// The token was issued by a seemingly different server.
        /// </summary>
        InvalidOrganization,

        /// <summary>
        /// The token issuer doesn't match what is the expected Url.
        /// </summary>
        InvalidIssuer,

        /// <summary>
        /// The token audience doesn't match what is the expected Url.
        /// </summary>
        InvalidAudience,

        /// <summary>
        /// The token is an exact replay of an already seen token.
        /// </summary>
        TokenReplay
    }
}
