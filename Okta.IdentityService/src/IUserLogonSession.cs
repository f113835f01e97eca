using Okta.IdentityService.Bridge;
using Okta.IdentityService.Helpers;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Okta.IdentityService
{
    /// <summary>
    /// A single logon attempt. StartLogonAsync opens it, challenges are then initiated and
    /// validated by Id, and CompleteLogon ends it and clears its data.
    /// </summary>
    public interface IUserLogonSession
    {
        /// <summary>
        /// SessionId.
        /// </summary>
        string SessionId { get; }

        /// <summary>
        /// Corporate Identity: user name, domain.
        /// </summary>
        UserAccountName UserAccountName { get; }

        /// <summary>
        /// In case of online MFA policy is satisfied, the logon service gives a list of user's enorlled factors to Windows Winlogon, which let's a user to do MFA.
        /// </summary>
        IEnumerable<IMfaUserChallenge> MfaChallenges { get; }

        /// <summary>
        /// Challenge Id for Device Authenticator factor or if not, then for the first MFA factor, which will be used by Winlogon to do MFA.
        /// </summary>
        string DefaultMfaChallengeId { get; }

        /// <summary>
        /// Logon initialization.
        /// </summary>
        /// <param name="userName">Corporate Identity: user name, domain.</param>
        /// <param name="gotPassword">Password indicator.</param>
        /// <returns>True - success, MFA challenge is required, False - failure.</returns>
        Task<(bool Successful, string StatusMessage)> StartLogonAsync(string userName, bool gotPassword);

        /// <summary>
        /// Complete a session, clean up session data in Logon Provider.
        /// </summary>
        /// <param name="result">Authentication result: 0 - if a user was successfully authenticated, 1 - otherwise.</param>
        /// <param name="isCancelled">Indicates if a user logon operation was cancelled.</param>
        void CompleteLogon(int result, bool isCancelled);

        /// <summary>
        /// It validates a user response for the MFA challenge.
        /// </summary>
        /// <param name="challengeId">MFA Challenge Id.</param>
        /// <param name="response">TOTP value or another value, which would require a user input.</param>
        /// <returns>True - the input is success, False - failure.</returns>
        Task<ChallengeResponseValidationResult> ValidateUserResponseAsync(string challengeId, string response);

        /// <summary>
        /// It initiates a challenge, e.g. sends TOTP email or does something else.
        /// </summary>
        /// <param name="challengeId">MFA Challenge Id.</param>
        /// <returns>A tuple, containing the validation result of the challenge initiation and a string containing the challenge view.</returns>
        Task<(ChallengeResponseValidationResult responseValidationResult, string challengeName)> InitChallengeAsync(string challengeId);
    }
}
