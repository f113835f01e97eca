/*
 * Checks an offline time-based one-time code against the enrolled factor's key and refuses any
 * code already submitted within a configured window. A process-wide cache records each submitted
 * code before the key check runs.
 */
using System;
using System.Runtime.Caching;
using System.Threading.Tasks;
using Okta.DeviceAccess.Core.Configuration;
using Okta.DeviceAccess.Core.Helpers;
using Okta.DeviceAccess.Core.Logging;
using Okta.IdentityService.Bridge;

namespace Okta.IdentityService.MfaUserChallenge
{
    /// <summary>
    /// Implements logic to validate Totp responses.
    /// </summary>
    internal class TotpMfaUserChallengeImpl : MfaUserChallengeBaseImpl
    {
        private readonly IOktaDeviceAccessConfiguration oktaDeviceAccessConfiguration;
        /// <summary>
        /// Because the cache is static, every instance shares it, so a code used through one
        /// challenge is refused through another until it expires.
        /// </summary>
        private static MemoryCache memoryCache = new MemoryCache("TotpCache");
        public TotpMfaUserChallengeImpl(IOktaDeviceAccessFileLogger logger, IOktaDeviceAccessConfiguration oktaDeviceAccessConfiguration) : base(logger) =>
            this.oktaDeviceAccessConfiguration = oktaDeviceAccessConfiguration;

        public override string UserPrompt => "OFFLINE ONE-TIME PASSWORD";

        public override string UserPromptExplained => $"Enter '{this.offlineFactor.DisplayName}' to sign in with Okta Device Access";

        public override string ChallengeName => this.offlineFactor.DisplayName ?? "";

        public override UserResponseType UserResponseType => UserResponseType.OTP;

        public override MfaChallengeType ChallengeType => MfaChallengeType.Offline;

        public override Task<ChallengeResponseValidationResult> ValidateResponseAsync(string response)
        {
            logger.WriteInfo($"validating Totpfactor for {this.offlineFactor.ToString()}.");
            // Entries are keyed by the raw response string, so the same code is refused even if it
            // was entered for a different user.
            if (memoryCache.Contains(response))
            {
                logger.WriteInfo("Totp already seen.");
                return Task.FromResult(ChallengeResponseValidationResult.Failure);
            }

            // Expiry is absolute from now, so a configured 30000 ms keeps the code blocked for 30
            // seconds regardless of later lookups.
            CacheItemPolicy policy = new CacheItemPolicy()
            {
                AbsoluteExpiration = DateTimeOffset.UtcNow.AddMilliseconds(oktaDeviceAccessConfiguration.TotpCacheExpiryInMilliseconds)
            };
            // The code is recorded before validation, so a wrong code is also blocked from being
            // retried until it expires.
            memoryCache.Add(response, response, policy);

            // Verification against the factor's Key is done by the base class's ValidateResponse.
            return Task.FromResult(this.ValidateResponse(response, offlineFactor.Key) ? ChallengeResponseValidationResult.Success : ChallengeResponseValidationResult.Failure);
        }
    }   
}
