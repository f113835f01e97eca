using Okta.IdentityService.Bridge;
using System.Threading.Tasks;

namespace Okta.IdentityService
{
    /// <summary>
    /// One MFA factor offered to a user at the logon tile. InitChallengeAsync is expected before
    /// ValidateResponseAsync. CancelChallengeAsync releases what the challenge holds, such as a
    /// browser.
    /// </summary>
    public interface IMfaUserChallenge
    {
        /// <summary>
        /// Challenge ID
        /// </summary>
        string Id { get; }

        /// <summary>
        /// It has the user name.
        /// </summary>
        string UserName { get; }

        /// <summary>
        /// UserPrompt, which will be displayed in the Winlogon tile.
        /// </summary>
        string UserPrompt { get; }

        /// <summary>
        /// UserPromptExplained.
        /// </summary>
        string UserPromptExplained { get; }

        /// <summary>
        /// ChallengeName
        /// </summary>
        string ChallengeName { get; }

        /// <summary>
        /// Possible user response types: free text or button click.
        /// </summary>
        UserResponseType UserResponseType { get; }

        /// <summary>
        /// The possible type of the challenge.
        /// </summary>
        MfaChallengeType ChallengeType { get; }

        /// <summary>
        /// It starts the challenge.
        /// </summary>
        /// <returns>A tuple, containing the validation result of the challenge initiation and a string containing the challenge view.</returns>
        Task<(ChallengeResponseValidationResult responseValidationResult, string challengeName)> InitChallengeAsync();

        /// <summary>
        /// It validates the user response, e.g. TOTP code.
        /// </summary>
        /// <param name="response">User response.</param>
        /// <returns>User response validation status.</returns>
        Task<ChallengeResponseValidationResult> ValidateResponseAsync(string response);

        /// <summary>
        /// It cancels challenge, frees resources, e.g. web browsers.
        /// </summary>
        Task CancelChallengeAsync();
    }
}
