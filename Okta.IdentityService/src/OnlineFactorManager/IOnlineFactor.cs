namespace Okta.IdentityService.OnlineFactorManager
{
    /// <summary>
    /// Represents Online MFA Authenticators(Factor)
    /// </summary>
    internal interface IOnlineFactor
    {
        /// <summary>
        /// Factor Method (OTP, OKTA_VERIFY)
        /// </summary>
        string Method { get; }

        /// <summary>
        /// Authenticator Type (email, phone)
        /// </summary>
        string Authenticator { get; }

        /// <summary>
        /// Identifies the authenticator.
        /// </summary>
        string AuthenticatorId { get; }

        /// <summary>
        /// Identifies this user's enrolment in that authenticator.
        /// </summary>
        string EnrollmentId { get; }

        /// <summary>
        /// Profile data for the authenticator.
        /// </summary>
        string Profile { get; }

        /// <summary>
        /// Decides whether the user types a response, waits for a poll, or may do either.
        /// </summary>
        FactorType FactorType { get; }

        /// <summary>
        /// Position used when ordering factors for display.
        /// </summary>
        int DisplaySequence { get; }
    }
}
