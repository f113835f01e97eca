namespace Okta.IdentityService.MfaUserChallenge
{
    /// <summary>
    /// Interface for handling direct auth MFA user challenge.
    /// </summary>
    internal interface IDirectAuthMfaUserChallenge : IMfaUserChallenge
    {
        /// <summary>
        /// Initializes DirectAuth challende.
        /// </summary>
        /// <param name="userName">User name.</param>
        void Initialize(string userName);
    }
}
