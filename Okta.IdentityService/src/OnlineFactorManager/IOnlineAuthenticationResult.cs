using Okta.IdentityService.Bridge;

namespace Okta.IdentityService.OnlineFactorManager
{
    /// <summary>
    /// Online Factor Response
    /// </summary>
    internal interface IOnlineAuthenticationResult
    {
        /// <summary>
        /// Authentication Transaction Validator.
        /// </summary>
        ChallengeResponseValidationResult ValidationStatus { get; }

        /// <summary>
        /// ID token after success authentication.
        /// </summary>
        string IdToken { get; }
    }
}
