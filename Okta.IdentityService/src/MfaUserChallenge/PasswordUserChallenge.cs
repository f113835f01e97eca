/*
 * Offers the local password as an offline challenge with empty prompts, a fixed name and an Id
 * derived from the user name.
 */
using System.Threading.Tasks;
using Okta.DeviceAccess.Core.Logging;
using Okta.IdentityService.Bridge;

namespace Okta.IdentityService.MfaUserChallenge
{
    internal class PasswordUserChallenge : MfaUserChallengeBaseImpl
    {
        public PasswordUserChallenge(IOktaDeviceAccessFileLogger logger) : base(logger) { }

        public override string UserPrompt => "";

        public override string UserPromptExplained => "";

        public override string ChallengeName => "Password";

        public override UserResponseType UserResponseType => UserResponseType.Password;

        public override MfaChallengeType ChallengeType => MfaChallengeType.Offline; 

        public override void Initialize(string userName, UserEnrolledFactor userEnrolledFactor)
        {
            userName.AssertNotNullOrEmpty(nameof(userName));
            this.UserName = userName;
            // The prefix makes the Id per user, so "user1" gets "LocalPassword4user1".
            this.Id = "LocalPassword4" + userName;
        }

        public override Task<ChallengeResponseValidationResult> ValidateResponseAsync(string response)
        {
            // Reports Success without looking at the response or any stored factor.
            return Task.FromResult(ChallengeResponseValidationResult.Success);
        }
    }   
}
