/*
 * Wraps one online factor as a sign-in challenge, building its display text and response type from
 * the factor and handing selection and verification to the online factor manager. Initialize must
 * run first, since it stores the manager and factor and fills the prompt fields that the property
 * getters simply return. InitChallengeAsync asks the manager to select the factor, and
 * ValidateResponseAsync passes the user's response to the same manager. Both turn non-critical
 * exceptions into a Failure result instead of throwing.
 */
using System;
using System.Threading.Tasks;
using Okta.DeviceAccess.Core.Helpers;
using Okta.DeviceAccess.Core.Logging;
using Okta.IdentityService.Bridge;
using Okta.IdentityService.OnlineFactorManager;

namespace Okta.IdentityService.MfaUserChallenge
{
    internal class OnlineMfaUserChallenge : MfaUserChallengeBaseImpl
    {
        private IOnlineFactor onlineFactor;

        private IOnlineFactorManager onlineFactorManager;

        private string userPrompt;

        private string userPromptExplained;

        private string challengeName;

        private UserResponseType responseType;

        public OnlineMfaUserChallenge(IOktaDeviceAccessFileLogger logger) : base(logger) { }

        public override void Initialize(IOnlineFactorManager factorManager, IOnlineFactor onlineFactor, string userName)
        {
            // The Id is the plain concatenation of method and authenticator id, so method "push"
            // with id "a1" gives "pusha1".
            this.Id = onlineFactor.Method + onlineFactor.AuthenticatorId;
            this.onlineFactorManager = factorManager;
            this.onlineFactor = onlineFactor;
            this.UserName = userName;
            // Runs last because InitPrompts reads the factor stored just above.
            this.InitPrompts();
        }

        public override string UserPrompt => userPrompt;

        public override string UserPromptExplained => userPromptExplained;

        public override string ChallengeName => challengeName;

        public override UserResponseType UserResponseType => responseType;

        public override MfaChallengeType ChallengeType => MfaChallengeType.Online;

        public override async Task<(ChallengeResponseValidationResult, string)> InitChallengeAsync()
        {
            try
            {
                IOnlineAuthenticationResult result = await this.onlineFactorManager.SelectAuthenticatorAsync(this.onlineFactor);
                // Only the manager's validation status is passed on, and a completed call carries
                // an empty message.
                return (result.ValidationStatus, String.Empty);
            }
            catch (Exception e) when (!e.IsCritical(this.logger))
            {
                // Exceptions that IsCritical flags escape the filter and propagate; others are
                // logged, and their message is returned for display.
                this.logger.WriteWarning($"Error while selecting factor {e.ToString()}");
                return (ChallengeResponseValidationResult.Failure, e.Message);
            }
        }
        public override async Task<ChallengeResponseValidationResult> ValidateResponseAsync(string response)
        {
            try
            {
                IOnlineAuthenticationResult result = await this.onlineFactorManager.AuthenticateAsync(response);
                return result.ValidationStatus;
            }
            catch (Exception e) when (!e.IsCritical(this.logger))
            {
                this.logger.WriteWarning($"Error while selecting factor {e.ToString()}");
                return ChallengeResponseValidationResult.Failure;
            }
        }

        private void InitPrompts()
        {
            this.challengeName = $"{this.onlineFactor.Authenticator} {this.onlineFactor.Method}";
            this.userPrompt = $"{this.onlineFactor.Authenticator} - {this.onlineFactor.Profile}";
            this.userPromptExplained = $"{this.onlineFactor.Authenticator} - {this.onlineFactor.Profile}";

            // Poll factors expect an action outside the prompt and all others expect typed input;
            // the email branch below overrides this.
            this.responseType = this.onlineFactor.FactorType == FactorType.Poll ? UserResponseType.External : UserResponseType.OTP;
            // The suffix match is checked first, so any method ending in "otp" gets the one-time
            // password text. Methods matching no branch keep the default text set above.
            if (this.onlineFactor.Method.EndsWith(@"otp"))
            {
                this.userPrompt = "ONE-TIME PASSWORD";
                this.userPromptExplained = $"Enter your {this.onlineFactor.Authenticator} one-time password to sign in with Okta Device Access";
                this.challengeName = $"{this.onlineFactor.Authenticator} one-time password";
            }
            else if (this.onlineFactor.Method.Equals(@"push"))
            {
                this.challengeName = $"{this.onlineFactor.Authenticator} {this.onlineFactor.Method} notification";
                // Uses the same text as the name but upper-cased, so authenticator "Auth" gives
                // "AUTH PUSH NOTIFICATION".
                this.userPrompt = $"{this.onlineFactor.Authenticator} {this.onlineFactor.Method} notification".ToUpper();
                this.userPromptExplained = string.Empty;
            }
            else if (this.onlineFactor.Method.Equals(@"email")) 
            {
                this.userPrompt = "EMAIL MAGIC LINK";
                this.userPromptExplained = $"Email with magic link was sent to {this.onlineFactor.Profile}. Click the link in the email or enter the code below to sign in with Okta Device Access";
                this.challengeName = $"{this.onlineFactor.Authenticator} to {this.onlineFactor.Profile}";
                // Email lets the user either follow the link outside the prompt or type the code.
                this.responseType = UserResponseType.ExternalWithOtp;
            }
        }
    }   
}
