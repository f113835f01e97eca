/*
 * Drives OfflineFactorManagementListener.HandleMessageAsync directly with management requests for
 * fresh domain users: TOTP factor creation, activation, listing and deletion; the policy reply;
 * and YubiKey factor creation followed by a logon through IDesktopLogonProvider. All services come
 * from the shared ServiceTestContainer, so the constructor resets policies and detaches any
 * YubiKey an earlier test left attached.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Moq;
using Okta.DeviceAccess.Core.DataContracts;
using Okta.DeviceAccess.Core.DataContracts.OfflineFactorManagementContracts;
using Okta.DeviceAccess.Core.Types;
using Okta.IdentityService.Bridge;
using Okta.IdentityService.Helpers;
using Okta.IdentityService.InterprocessCommunication;
using Okta.IdentityService.LogonProvider;
using Okta.IdentityService.YubiKey;
using OtpNet;
using Xunit;
using Yubico.YubiKey;

namespace Security.Tests.Service
{
    /// <summary>
    /// The handling below the management pipe, through the listener the container builds.
    /// </summary>
    [Collection(ServiceCollection.Name)]
    public class OfflineFactorManagementTests
    {
        private readonly ServiceTestContainer service;
        private readonly OfflineFactorManagementListener listener;

        public OfflineFactorManagementTests(ServiceTestContainer service)
        {
            this.service = service;
            ServiceTestContainer.ResetPolicies();
            this.listener = (OfflineFactorManagementListener)ServiceTestContainer.Get<IOfflineFactorManagementListener>();
            YubiKeys.Attached = null;
        }

        /// <summary>
        /// The container's YubiKey helper is a TestYubiKeyHelper; setting its Attached property to
        /// a device or to null decides whether a key counts as present.
        /// </summary>
        private static TestYubiKeyHelper YubiKeys => (TestYubiKeyHelper)ServiceTestContainer.Get<IYubiKeyHelper>();

        [Fact]
        public async Task TotpFactorIsCreatedActivatedListedAndDeleted()
        {
            // A separate user per test keeps one test's factors out of another test's lists.
            var account = this.service.NewDomainUser("fay");

            // A TOTP factor is created Pending and the response carries its shared secret.
            var created = (CreateOfflineFactorResponse)await this.SendAsync(new CreateOfflineFactorRequest { DisplayName = "Phone", FactorType = OfflineFactorType.Totp }, account);
            Assert.Equal(ResultCode.Success, created.ResultCode);
            Assert.Equal(OfflineFactorStatus.Pending, created.OfflineFactor.Status);
            // The secret is Base32, decoded into a generator that yields the same codes the
            // service checks against.
            var totp = new Totp(Base32Encoding.ToBytes(created.OfflineFactor.Secret));
            var name = created.OfflineFactor.Name;

            // A wrong code fails verification and leaves the factor Pending.
            var wrong = await this.SendAsync(new ActivateOfflineFactorRequest { Name = name, UserResponse = TotpLogonTests.WrongCode(totp) }, account);
            Assert.Equal(ResultCode.FactorVerificationFailed, wrong.ResultCode);
            Assert.Equal(OfflineFactorStatus.Pending, Assert.Single(await this.ListAsync(account)).Status);

            // A code for the current UTC time activates the factor.
            var right = await this.SendAsync(new ActivateOfflineFactorRequest { Name = name, UserResponse = totp.ComputeTotp(DateTime.UtcNow) }, account);
            Assert.Equal(ResultCode.Success, right.ResultCode);
            var listed = Assert.Single(await this.ListAsync(account));
            Assert.Equal(name, listed.Name);
            Assert.Equal(OfflineFactorStatus.Active, listed.Status);
            // Once listed, the factor carries no secret.
            Assert.Null(listed.Secret);

            Assert.Equal(ResultCode.Success, (await this.SendAsync(new DeleteOfflineFactorRequest { Name = name }, account)).ResultCode);
            Assert.Empty(await this.ListAsync(account));
            // Deleting the same name again answers ResourceNotFound instead of Success.
            Assert.Equal(ResultCode.ResourceNotFound, (await this.SendAsync(new DeleteOfflineFactorRequest { Name = name }, account)).ResultCode);
        }

        [Fact]
        public async Task PolicyRequestAnswersTheRemainingLogins()
        {
            // A new user with a limit of 5 gets all 5 logins reported as remaining.
            ServiceTestContainer.SetPolicy("MaxLoginsWithoutEnrolledFactors", 5);
            var account = this.service.NewDomainUser("gus");

            var policy = (GetPolicyConfigurationResponse)await this.SendAsync(new GetPolicyConfigurationRequest(), account);

            Assert.Equal(5, policy.LoginsRemainingWithoutEnrolledFactors);
        }

        [Fact]
        public async Task YubiKeyFactorNeedsAnAttachedKey()
        {
            var account = this.service.NewDomainUser("hal");

            var created = await this.SendAsync(new CreateOfflineFactorRequest { DisplayName = "Key", FactorType = OfflineFactorType.YubiKey }, account);

            // With Attached null, creation answers NoYubiKeyFoundForEnrollment.
            Assert.Equal(ResultCode.NoYubiKeyFoundForEnrollment, created.ResultCode);
        }

        [Fact]
        public async Task YubiKeyFactorIsCreatedOnTheAttachedKeyAndSignsTheUserIn()
        {
            var account = this.service.NewDomainUser("ivy");
            // A mocked device whose only set-up member is SerialNumber.
            YubiKeys.Attached = Mock.Of<IYubiKeyDevice>(x => x.SerialNumber == 20481357);

            var created = (CreateOfflineFactorResponse)await this.SendAsync(new CreateOfflineFactorRequest { DisplayName = "Key", FactorType = OfflineFactorType.YubiKey }, account);
            Assert.Equal(ResultCode.Success, created.ResultCode);
            // Unlike TOTP, a YubiKey factor is Active right away, with no activation request.
            Assert.Equal(OfflineFactorStatus.Active, created.OfflineFactor.Status);

            var provider = ServiceTestContainer.Get<IDesktopLogonProvider>();
            var (sessionId, _) = await provider.StartUserLogonAsync(@"CORP\" + account.Username, true);
            // The session's single MFA challenge is the YubiKey factor, and its id is the factor's
            // name.
            var yubiKey = Assert.Single(provider.GetUserMfaChallengesForSession(sessionId));
            Assert.Equal(created.OfflineFactor.Name, yubiKey.Id);
            // An External response needs nothing typed, so ValidateUserResponseAsync gets null as
            // the user response.
            Assert.Equal(UserResponseType.External, yubiKey.UserResponseType);
            Assert.Equal(ChallengeResponseValidationResult.Success, (await provider.InitChallengeAsync(sessionId, yubiKey.Id)).Item1);
            Assert.Equal(ChallengeResponseValidationResult.Success, await provider.ValidateUserResponseAsync(sessionId, yubiKey.Id, null));

            YubiKeys.Attached = null;
            // Detaching the key makes the same challenge fail with YubiKeyNotFound, so the service
            // checks for the key on each challenge start.
            Assert.Equal(ChallengeResponseValidationResult.YubiKeyNotFound, (await provider.InitChallengeAsync(sessionId, yubiKey.Id)).Item1);
        }

        /// <summary>
        /// Calls the listener's handler directly with the account the request is made for.
        /// </summary>
        private Task<BaseResultDataContract> SendAsync(BaseOfflineFactorManagementDataContract request, UserAccountName account)
        {
            return this.listener.HandleMessageAsync(request, account);
        }

        private async Task<IList<OfflineMfaFactor>> ListAsync(UserAccountName account)
        {
            // The list response's OffineMfaFactors property is returned as it is named.
            return ((GetAllOfflineFactorsResponse)await this.SendAsync(new GetAllOfflineFactorsRequest(), account)).OffineMfaFactors;
        }
    }
}
