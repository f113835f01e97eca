using Okta.IdentityService.Bridge;

namespace Okta.IdentityService.OnlineFactorManager
{
    /// <summary>
    /// Pairs the challenge validation status with the ID token issued on success.
    /// </summary>
    internal class OnlineAuthenticationResult : IOnlineAuthenticationResult
    {
        internal OnlineAuthenticationResult(ChallengeResponseValidationResult status, string token)
        {
            this.ValidationStatus = status;
            // The token is stored as given, with no check against the status.
            this.IdToken = token;
        }

        /// <summary>
        /// Validation status.
        /// </summary>
        public ChallengeResponseValidationResult ValidationStatus { get; internal set; }

        /// <summary>
        /// Get IdToken on successful validation. Null if validation fails.
        /// </summary>
        public string IdToken { get; internal set; }
    }
}
