/*
 * Tracks interactive sign-in attempts and routes calls for them to the matching session object by
 * session ID. StartUserLogonAsync gets a fresh session from the dependency container. Only
 * sessions whose start succeeds are added to an in-memory list. Every later call (challenge
 * listing, default challenge, challenge start, response check, completion) looks its session up in
 * that list. CompleteLogonSession removes the session again, so a session ID is usable only
 * between a successful start and its completion.
 */
using Okta.DeviceAccess.Core.Logging;
using Okta.IdentityService.Bridge;
using Okta.IdentityService.Injector;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Okta.IdentityService.LogonProvider
{
    // Purpose: Start Logon to allow users to log into PC/Windows using Okta
    //
    // Returns:
    //      Session ID - Session for tracking logins (single or multi-factor)
    //      error message - empty = no error, valid string = an error occured.
    //
    public class DesktopLogonProviderImpl : IDesktopLogonProvider
    {
        private readonly IOktaDeviceAccessDependencyContainer oktaDeviceAccessDependencyContainer;
        private readonly IOktaDeviceAccessFileLogger logger;
        /// <summary>
        /// Holds only sessions whose StartLogonAsync reported success; entries leave only through
        /// CompleteLogonSession.
        /// </summary>
        private readonly List<IUserLogonSession> activeLogonSessions = new List<IUserLogonSession>();

        public DesktopLogonProviderImpl(IOktaDeviceAccessFileLogger logger, IOktaDeviceAccessDependencyContainer dependencyContainer)
        {
            this.logger = logger;
            oktaDeviceAccessDependencyContainer = dependencyContainer;
        }

        /// <summary>
        /// A blank username returns a null session ID, while a refused logon returns an empty one.
        /// Callers that test for null alone cannot tell a refusal from success.
        /// </summary>
        public async Task<(string sessionId, string errorMessage)> StartUserLogonAsync(string username, bool gotPassword)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                logger.WriteWarning("Provided an invalid username");
                return (null, "Invalid username");
            }

            // Each call asks the container for its own session instance, so concurrent logons do
            // not share session state.
            var session = oktaDeviceAccessDependencyContainer.GetInstance<IUserLogonSession>();
            var (result, errormsg) = await session.StartLogonAsync(username, gotPassword);
            if (result)
            {
                logger.WriteInfo($"New logon session started. Session ID: {session.SessionId} - Got password: {gotPassword}");
                activeLogonSessions.Add(session);
                return (session.SessionId, string.Empty);
            }

            logger.WriteWarning("User is not allowed to login");
            // The refused session is not stored, so its ID cannot be used with any other method
            // here.
            return (string.Empty, errormsg);
        }

        /// <summary>
        /// Unlike the other lookups, an unknown or blank ID is logged and ignored here instead of
        /// throwing. The session is removed only after CompleteLogon returns.
        /// </summary>
        public void CompleteLogonSession(string sessionId, int result, bool isCancelled)
        {
            // X8 prints the result as eight hex digits, for example 0 as 0x00000000 and -1 as
            // 0xFFFFFFFF.
            logger.WriteInfo($"Completing logon session associated with {sessionId} with result=0x{result:X8}, cancelled={isCancelled}...");
            var session = GetSessionById(sessionId);
            if (session == null)
            {
                logger.WriteWarning("Couldn't find session " + sessionId + " to complete");
                return;
            }
            session.CompleteLogon(result, isCancelled);
            activeLogonSessions.Remove(session);
        }

        public IEnumerable<IMfaUserChallenge> GetUserMfaChallengesForSession(string sessionId)
        {
            logger.WriteVerbose("Retrieving MFA challenges for session " + sessionId + "...");
            var session = GetSessionById(sessionId);
            if (session == null)
            {
                // Throws rather than returning an empty list, so callers must only ask about IDs
                // from a successful StartUserLogonAsync that has not been completed.
                throw new InvalidOperationException("Failed to find session with ID " + sessionId + " while getting user MFA challenges");
            }
            return session.MfaChallenges;
        }

        public string GetDefaultMfaChallengeIdForSession(string sessionId)
        {
            var session = GetSessionById(sessionId);
            if (session == null)
            {
                throw new InvalidOperationException("Failed to find session with ID " + sessionId + " while getting user MFA challenges");
            }
            return session.DefaultMfaChallengeId;
        }
        
        public async Task<ChallengeResponseValidationResult> ValidateUserResponseAsync(string sessionId, string challengeId, string userResponse)
        {
            logger.WriteInfo("Validating challenge response for session " + sessionId + "...");
            var session = GetSessionById(sessionId);
            if (session == null)
            {
                throw new InvalidOperationException("Failed to find session with ID " + sessionId + " for validating user response");
            }
            // The session itself picks the challenge by challengeId. This method only resolves the
            // session and logs the outcome.
            var result = await session.ValidateUserResponseAsync(challengeId, userResponse);
            logger.WriteInfo($"Response validation for session {session.SessionId} returned {result}");
            return result;
        }

        public async Task<(ChallengeResponseValidationResult, string)> InitChallengeAsync(string sessionId, string challengeId)
        {
            logger.WriteVerbose("Initiating challenge for session " + sessionId + "...");
            var session = GetSessionById(sessionId);
            if (session == null)
            {
                throw new InvalidOperationException("Failed to find session with ID " + sessionId + " for validating user response");
            }
            var result = await session.InitChallengeAsync(challengeId);
            // Item1 is the validation result. The second tuple value is passed back unchanged
            // without being logged.
            logger.WriteVerbose($"Challenge initiation for session {sessionId} returned {result.Item1}");
            return result;
        }

        /// <summary>
        /// Returns null for a null or empty ID, or when nothing matches. Matching is ordinal and
        /// ignores case, so "ABC" finds a session stored as "abc". Find returns the first match.
        /// </summary>
        private IUserLogonSession GetSessionById(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                logger.WriteWarning("Provided an invalid session ID");
                return null;
            }
            return activeLogonSessions.Find(s => string.Compare(s.SessionId, sessionId, StringComparison.OrdinalIgnoreCase) == 0);
        }
    }
}
