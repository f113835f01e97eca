/*
 * Runs a push-style second factor through an out-of-band flow. InitChallengeAsync asks the
 * client's out-of-band endpoint to send a push for the user and keeps the returned code. Each
 * ValidateResponseAsync call then polls the token endpoint once with that code.
 * Initialize(userName) must run first, because it sets UserName and the Id, which equals the
 * challenge name.
 */
using Okta.DeviceAccess.Core.Logging;
using Okta.IdentityService.Bridge;
using Okta.IdentityService.DirectAuth;
using System.Threading.Tasks;

namespace Okta.IdentityService.MfaUserChallenge
{
    // Purpose: To support DirectAuth OV push multi-factor authentication.
    internal class DirectAuthOvPushChallenge : MfaUserChallengeBaseImpl
    {
        private readonly IDirectAuthClient directAuthClient;
        /// <summary>
        /// Set only by a successful InitChallengeAsync. Until then validation fails straight away.
        /// </summary>
        private string oobCode;

        public DirectAuthOvPushChallenge(IOktaDeviceAccessFileLogger logger, IDirectAuthClient directAuthClient) : base(logger)
        {
            this.directAuthClient = directAuthClient;
        }

        public override string UserPrompt => "DIRECT AUTH OV PUSH";

        public override string UserPromptExplained => "Receive OV PUSH to sign in with Okta Device Access";

        public override string ChallengeName => "DirectAuth OV Push";

        /// <summary>
        /// External means the user answers on another device, so the text passed to
        /// ValidateResponseAsync is not used.
        /// </summary>
        public override UserResponseType UserResponseType => UserResponseType.External;

        public override MfaChallengeType ChallengeType => MfaChallengeType.Online;

        public override void Initialize(string userName)
        {
            Id = ChallengeName;
            userName.AssertNotNullOrEmpty(nameof(userName));
            UserName = userName;
        }

        public override async Task<(ChallengeResponseValidationResult responseValidationResult, string challengeName)> InitChallengeAsync()
        {
            // The fixed "push" argument selects the push channel on the out-of-band call.
            var response = await directAuthClient.CallOobEndpointAsync(UserName, "push");
            if (!string.IsNullOrWhiteSpace(response.OobCode))
            {
                oobCode = response.OobCode;
                return (ChallengeResponseValidationResult.Success, string.Empty);
            }

            logger.WriteWarning("Token response:" + response.ToString());
            // On failure the second tuple value joins the error code and its description with " -
            // ".
            return (ChallengeResponseValidationResult.Failure, response.Error + " - " + response.ErrorDescription);
        }

        /// <summary>
        /// Each call polls once. "authorization_pending" maps to Retry so the caller can poll
        /// again; any other error without an ID token is Failure.
        /// </summary>
        public override async Task<ChallengeResponseValidationResult> ValidateResponseAsync(string response)
        {
            // This guards the call order: without a prior successful InitChallengeAsync there is
            // nothing to poll with.
            if (string.IsNullOrWhiteSpace(oobCode))
            {
                logger.WriteWarning("oobCode is null. InitChallenge not called.");
                return ChallengeResponseValidationResult.Failure;
            }

            // An ID token in the reply means the push was approved.
            var tokenResponse = await directAuthClient.PollForTokenAsync(oobCode);
            if (!string.IsNullOrWhiteSpace(tokenResponse.IdToken))
            {
                return ChallengeResponseValidationResult.Success;
            }
            if (tokenResponse.Error == "authorization_pending")
            {
                return ChallengeResponseValidationResult.Retry;
            }

            logger.WriteWarning("Token response:" + tokenResponse.ToString());
            return ChallengeResponseValidationResult.Failure;
        }
    }
}
