/*
 * Drives an offline TOTP logon from end to end. It enrolls and activates a TOTP factor through the
 * factor-management handler, starts a logon with the desktop logon provider, and answers the
 * password challenge and then the OTP challenge. It then checks that the login was counted and
 * that an accepted code is refused in a later logon. TestMachineState leaves Online false, so only
 * the offline factor is offered. Codes come from OtpNet's Totp built from the factor's Base32 key.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Okta.DeviceAccess.Core.DataContracts;
using Okta.DeviceAccess.Core.Types;
using Okta.IdentityService.Bridge;
using Okta.IdentityService.FactorManagementHandler;
using Okta.IdentityService.Helpers;
using Okta.IdentityService.LogonProvider;
using Okta.IdentityService.MfaUserChallenge;
using Okta.IdentityService.Policies;
using OtpNet;
using Xunit;

namespace Security.Tests.Service
{
    [Collection(ServiceCollection.Name)]
    public class TotpLogonTests
    {
        private readonly ServiceTestContainer service;

        public TotpLogonTests(ServiceTestContainer service)
        {
            this.service = service;
            ServiceTestContainer.ResetPolicies();
        }

        [Fact]
        public async Task OfflineTotpLogonAcceptsTheRightCodeOnceAndCountsTheLogin()
        {
            var account = this.service.NewDomainUser("totp");
            var factor = await EnrollActiveTotpFactorAsync(account);
            var totp = new Totp(Base32Encoding.ToBytes(factor.Key));
            var provider = ServiceTestContainer.Get<IDesktopLogonProvider>();

            var (sessionId, error) = await provider.StartUserLogonAsync(@"CORP\" + account.Username, false);
            Assert.Equal(string.Empty, error);
            var password = Assert.Single(provider.GetUserMfaChallengesForSession(sessionId));
            Assert.Equal(UserResponseType.Password, password.UserResponseType);
            // SuccessNewChallenge means the password was accepted and another challenge follows.
            Assert.Equal(ChallengeResponseValidationResult.SuccessNewChallenge, await provider.ValidateUserResponseAsync(sessionId, password.Id, "password"));

            var offlineTotp = Assert.Single(provider.GetUserMfaChallengesForSession(sessionId));
            // The challenge id is the factor name, and that name is what the responses below are
            // sent to.
            Assert.Equal(factor.Name, offlineTotp.Id);
            Assert.Equal(MfaChallengeType.Offline, offlineTotp.ChallengeType);
            Assert.Equal(UserResponseType.OTP, offlineTotp.UserResponseType);

            // A wrong code is answered first, so this also shows that a failure does not stop the
            // right code from being accepted in the same session.
            var rightCode = totp.ComputeTotp(DateTime.UtcNow);
            Assert.Equal(ChallengeResponseValidationResult.Failure, await provider.ValidateUserResponseAsync(sessionId, factor.Name, WrongCode(totp)));
            Assert.Equal(ChallengeResponseValidationResult.Success, await provider.ValidateUserResponseAsync(sessionId, factor.Name, rightCode));
            provider.CompleteLogonSession(sessionId, 0, false);

            var policies = ServiceTestContainer.Get<IOktaDeviceAccessUserPolicies>();
            // InitUserPolicies reloads the account's stored values, so the counter reflects the
            // logon completed above.
            policies.InitUserPolicies(account);
            Assert.Equal(1, policies.LoginsWithOfflineFactorCounter);

            // The same code in a new logon is refused.
            (sessionId, _) = await provider.StartUserLogonAsync(@"CORP\" + account.Username, false);
            // The password challenge id from the first session is reused, which relies on that id
            // being the same in each session.
            await provider.ValidateUserResponseAsync(sessionId, password.Id, "password");
            Assert.Equal(ChallengeResponseValidationResult.Failure, await provider.ValidateUserResponseAsync(sessionId, factor.Name, rightCode));
        }

        /// <summary>
        /// Creates a TOTP factor and activates it with the code of a minute ago, so the code of now
        /// is still unused.
        /// </summary>
        private static async Task<UserEnrolledFactor> EnrollActiveTotpFactorAsync(UserAccountName account)
        {
            var handler = ServiceTestContainer.Get<IFactorManagementHandlerFactory>().CreateFactorManagementHandler(account.Upn, OfflineFactorType.Totp);
            var (factor, created, _) = await handler.CreateFactorAsync("Phone");
            Assert.Equal(ResultCode.Success, created);

            // OtpNet's default step is 30 seconds, so a code of one minute ago belongs to a step
            // two steps before the current one.
            var code = new Totp(Base32Encoding.ToBytes(factor.Key)).ComputeTotp(DateTime.UtcNow.AddMinutes(-1));
            var (activated, _) = await handler.ActivateFactorAsync(code);
            Assert.Equal(ResultCode.Success, activated);
            return factor;
        }

        /// <summary>
        /// A code that matches no time step the challenge accepts now.
        /// </summary>
        internal static string WrongCode(Totp totp)
        {
            // The search tries "000000", "000001" and onward, and skips any code valid within five
            // steps either side of now. At most 11 of the million codes can match, so a result is
            // found within 12 tries.
            return Enumerable.Range(0, 1000000).Select(x => x.ToString("D6"))
                .First(code => !totp.VerifyTotp(code, out _, new VerificationWindow(5, 5)));
        }
    }
}
