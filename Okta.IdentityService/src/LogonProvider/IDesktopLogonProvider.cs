using Okta.IdentityService.Bridge;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Okta.IdentityService.LogonProvider
{
    /// <summary>
    /// The session-keyed form of IUserLogonSession. StartUserLogonAsync returns the session id,
    /// which every other call takes to find its session.
    /// </summary>
    public interface IDesktopLogonProvider
    {
        /// <summary>
        /// Logon initialization.
        /// </summary>
        Task<(string sessionId, string errorMessage)> StartUserLogonAsync(string username, bool gotPassword);

        /// <summary>
        /// Complete a session, clean up session data in Logon Provider.
        /// </summary>
        void CompleteLogonSession(string sessionId, int result, bool isCancelled);

        /// <summary>
        /// Returns a list of MFA challenges.
        /// </summary>
        IEnumerable<IMfaUserChallenge> GetUserMfaChallengesForSession(string sessionId);

        /// <summary>
        /// Returns default MFA challenge ID.
        /// </summary>
        string GetDefaultMfaChallengeIdForSession(string sessionId);

        /// <summary>
        /// It validates a user response for the MFA challenge.
        /// </summary>
        Task<ChallengeResponseValidationResult> ValidateUserResponseAsync(string sessionId, string challengeId, string userResponse);

        /// <summary>
        /// It initiates a challenge.
        /// </summary>
        Task<(ChallengeResponseValidationResult, string)> InitChallengeAsync(string sessionId, string challengeId);
    }
}
