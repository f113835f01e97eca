namespace Okta.IdentityService.MfaUserChallenge
{
    /// <summary>
    /// Interface for handling offline MFA user challenge.
    /// </summary>
    internal interface IOfflineMfaUserChallenge : IMfaUserChallenge
    {
        /// <summary>
        /// Binds the challenge to a user and a stored enrolled factor; call it before the challenge
        /// is used.
        /// </summary>
        void Initialize(string userName, UserEnrolledFactor userEnrolledFactor);
    }
}
