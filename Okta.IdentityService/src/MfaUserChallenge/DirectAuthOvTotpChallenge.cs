/*
 * Checks a one-time code as a second factor by sending the username and the typed code to the
 * token endpoint. No InitChallengeAsync override exists, so the base class reports Success at once
 * and the check happens entirely in ValidateResponseAsync.
 */
using Okta.DeviceAccess.Core.Logging;
using Okta.IdentityService.Bridge;
using Okta.IdentityService.DirectAuth;
using System.Threading.Tasks;

namespace Okta.IdentityService.MfaUserChallenge
{
    // Purpose: To support DirectAuth one-time password multi-factor authentication.
    internal class DirectAuthOvTotpChallenge : MfaUserChallengeBaseImpl
    {
        private readonly IDirectAuthClient directAuthClient;

        public DirectAuthOvTotpChallenge(IOktaDeviceAccessFileLogger logger, IDirectAuthClient directAuthClient) : base(logger)
        {
            this.directAuthClient = directAuthClient;
        }

        public override string UserPrompt => "DIRECT AUTH ONE-TIME PASSWORD";

        public override string UserPromptExplained => "Use OV TOTP to sign in with Okta Device Access";

        public override string ChallengeName => "DirectAuth one-time password";

        /// <summary>
        /// OTP means the user types a code, which arrives as the response argument.
        /// </summary>
        public override UserResponseType UserResponseType => UserResponseType.OTP;

        public override MfaChallengeType ChallengeType => MfaChallengeType.Online;

        public override void Initialize(string userName)
        {
            Id = ChallengeName;
            userName.AssertNotNullOrEmpty(nameof(userName));
            UserName = userName;
        }

        public override async Task<ChallengeResponseValidationResult> ValidateResponseAsync(string response)
        {
            // The typed code is sent as-is with no local format check. A blank access token in the
            // reply means rejection.
            var tokenResponse = await directAuthClient.CallTokenEndpointAsync(UserName, response);
            if (!string.IsNullOrWhiteSpace(tokenResponse.AccessToken))
            {
                return ChallengeResponseValidationResult.Success;
            }

            logger.WriteWarning("Token response:" + tokenResponse.ToString());
            // Every rejection is Failure. This challenge never returns Retry, unlike the push
            // challenge.
            return ChallengeResponseValidationResult.Failure;
        }
    }
}
