/*
 * Checks how the per-user policies decide whether MFA is required, from values written under the
 * policies registry key, and that the desktop logon provider refuses a logon once logins without
 * enrolled factors reach their limit. Each test makes a fresh account whose name gets a GUID
 * suffix, so no stored per-user value carries over. PoliciesFor takes the policies object from the
 * shared container and initializes it for one account before each read.
 */
using System;
using System.Threading.Tasks;
using Okta.IdentityService.Helpers;
using Okta.IdentityService.LogonProvider;
using Okta.IdentityService.Policies;
using Okta.IdentityService.Storage;
using Xunit;

namespace Security.Tests.Service
{
    [Collection(ServiceCollection.Name)]
    public class PolicyTests
    {
        private readonly ServiceTestContainer service;

        public PolicyTests(ServiceTestContainer service)
        {
            this.service = service;
            // xUnit builds a new instance for each test while the fixture is shared, so deleting
            // the policies key here starts every test from the defaults.
            ServiceTestContainer.ResetPolicies();
        }

        [Fact]
        public void MfaRequiredListMatchesEveryoneAUserOrAGroupAndAFailedGroupLookupRequiresMfa()
        {
            // With no MfaRequiredList value, every account needs MFA.
            Assert.True(PoliciesFor(this.service.NewDomainUser("ann")).IsMfaRequired);

            var listed = this.service.NewDomainUser("ann");
            ServiceTestContainer.SetPolicy("MfaRequiredList", new[] { listed.Upn });
            Assert.True(PoliciesFor(listed).IsMfaRequired);
            Assert.False(PoliciesFor(this.service.NewDomainUser("bob")).IsMfaRequired);

            // The directory double puts "grp" users in "MFA Users" and throws for "nodc" users, so
            // the last check shows that a failed group lookup still requires MFA.
            ServiceTestContainer.SetPolicy("MfaRequiredList", new[] { "MFA Users" });
            Assert.True(PoliciesFor(this.service.NewDomainUser("grp")).IsMfaRequired);
            Assert.False(PoliciesFor(this.service.NewDomainUser("bob")).IsMfaRequired);
            Assert.True(PoliciesFor(this.service.NewDomainUser("nodc")).IsMfaRequired);
        }

        [Fact]
        public void LocalAccountIsExemptUnlessLocalAccountMfaRequired()
        {
            // The TESTPC prefix matches the machine name that TestMachineState reports, which
            // makes this a local account.
            var local = this.service.NewUser($@"TESTPC\carl{Guid.NewGuid():N}");
            Assert.True(local.IsLocalUserAccount);
            Assert.False(PoliciesFor(local).IsMfaRequired);

            ServiceTestContainer.SetPolicy("LocalAccountMfaRequired", 1);
            Assert.True(PoliciesFor(local).IsMfaRequired);
        }

        [Fact]
        public void LogonInsideTheGracePeriodAfterALockSkipsMfa()
        {
            var account = this.service.NewDomainUser("dan");
            UserPolicyRegistryStorage.SessionLogOffTime = DateTime.MaxValue;
            var storage = ServiceTestContainer.Get<IUserPoliciesStorage>();
            // The storage is initialized for the UPN first, so the lock time is stored for this
            // user.
            storage.InitUserPoliciesStorage(account.Upn);
            storage.SessionLockTime = DateTime.UtcNow;

            Assert.False(PoliciesFor(account).IsMfaRequired);

            // A zero-minute grace period puts even a lock made a moment ago outside it.
            ServiceTestContainer.SetPolicy("MFAGracePeriodInMinutes", 0);
            Assert.True(PoliciesFor(account).IsMfaRequired);
        }

        [Fact]
        public async Task LogonIsDeniedOnceTheLoginLimitIsReached()
        {
            ServiceTestContainer.SetPolicy("MaxLoginsWithoutEnrolledFactors", 2);
            var account = this.service.NewDomainUser("eve");
            var policies = PoliciesFor(account);
            // The counter is 1, below the limit of 2, so the logon starts; at 2 it is denied with
            // an empty session id.
            policies.SetLoginsWithoutEnrolledFactorsCounter(1);
            var provider = ServiceTestContainer.Get<IDesktopLogonProvider>();

            var (sessionId, _) = await provider.StartUserLogonAsync(@"CORP\" + account.Username, false);
            Assert.False(string.IsNullOrEmpty(sessionId));

            policies.SetLoginsWithoutEnrolledFactorsCounter(2);
            var (deniedSessionId, message) = await provider.StartUserLogonAsync(@"CORP\" + account.Username, false);
            Assert.Equal(string.Empty, deniedSessionId);
            Assert.StartsWith("CONTACT AN ADMINISTRATOR TO SIGN IN", message);
        }

        private static IOktaDeviceAccessUserPolicies PoliciesFor(UserAccountName account)
        {
            var policies = ServiceTestContainer.Get<IOktaDeviceAccessUserPolicies>();
            policies.InitUserPolicies(account);
            return policies;
        }
    }
}
