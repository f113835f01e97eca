using Okta.DeviceAccess.Core.Logging;
using Okta.IdentityService.Bridge;
using Okta.IdentityService.OnlineFactorManager;
using OtpNet;
using System;
using System.Threading.Tasks;

namespace Okta.IdentityService.MfaUserChallenge
{
    // Purpose: Define a base for MFA Challenges
    //      Offline factors (TOTP and encrypted WebSocket)
    //      Online only factors (Windows HELLO, Password and Yubikey)
    //
    // ALL MFA Challenges must support these to be used by Okta Device Access.
    //
    internal abstract class MfaUserChallengeBaseImpl : 
        IPasswordUserChallenge, IOfflineMfaUserChallenge, IMfaUserChallenge, ITotpMfaUserChallenge, IYubiKeyMfaUserChallenge, IOnlineMfaUserChallenge,
        IDirectAuthOvPushChallenge, IDirectAuthMfaUserChallenge, IDirectAuthOvTotpChallenge        
    {
        protected readonly IOktaDeviceAccessFileLogger logger;

        public MfaUserChallengeBaseImpl(IOktaDeviceAccessFileLogger logger)
        {
            // Id starts empty and is set by the Initialize overload the subclass uses.
            Id = "";
            this.logger = logger;
        }

        public string Id { get; set; }

        public string UserName { get; protected set; }

        public abstract string UserPrompt { get; }

        public abstract string UserPromptExplained { get; }

        public abstract string ChallengeName { get; }

        public abstract UserResponseType UserResponseType { get; }

        public abstract MfaChallengeType ChallengeType { get; }

        protected UserEnrolledFactor offlineFactor;

        public virtual void Initialize(string userName, UserEnrolledFactor userEnrolledFactor)
        {
            userName.AssertNotNullOrEmpty(nameof(userName));
            userEnrolledFactor.AssertNotNull(nameof(userEnrolledFactor));

            // Offline challenges take their Id from the enrolled factor name.
            Id = userEnrolledFactor.Name;
            UserName = userName;
            offlineFactor = userEnrolledFactor;
        }

        public virtual void Initialize(IOnlineFactorManager factorManager, IOnlineFactor onlineFactor, string userName)
        {
            logger.WriteDebug("Online factor Initialize method got called.");
        }

        // Purpose: Should be called after authenticator (TOTP, Websocket) is populated with challenge from user
        //   Example: user scans QR Code with TOTP application; Websocket shows prompt on smart device
        public virtual Task<(ChallengeResponseValidationResult responseValidationResult, string challengeName)> InitChallengeAsync()
        {
            return Task.FromResult<(ChallengeResponseValidationResult, string)>((ChallengeResponseValidationResult.Success, string.Empty));
        }

        public abstract Task<ChallengeResponseValidationResult> ValidateResponseAsync(string response);

        public virtual ChallengeResponseValidationResult ValidateFactor(string response, UserEnrolledFactor userEnrolledFactor)
        {
            throw new NotSupportedException();
        }

        public virtual Task CancelChallengeAsync()
        {
            return Task.CompletedTask;
        }

        protected bool ValidateResponse(string response, string key)
        {
            var totp = new Totp(Base32Encoding.ToBytes(key));

            long timeStepMatched;
            // Five 30 second steps are accepted on each side, so a code from up to 150 seconds
            // before or after now passes; the matched step is not kept, so a code can be accepted
            // again.
            var window = new VerificationWindow(5, 5);

            // Allow a window of 150 seconds (time step is 30 seconds) before and after the current time
            if (totp.VerifyTotp(response, out timeStepMatched, window))
            {
                return true;
            }
            return false;
        }

        public virtual void Initialize(string userName)
        {
            throw new NotSupportedException();
        }
    }
}
