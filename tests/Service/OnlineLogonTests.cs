/*
 * Runs online logon challenges through the desktop logon provider and the logon listener against
 * OrgServerFixture, over both the IDX flow and direct authentication. The constructor saves the
 * service's registry values and creates the test user, and it marks the machine online.
 * PointServiceAtOrg then writes the fixture's URL, client ID and chosen secret into those values.
 * Tests drive a session with start, init-challenge and validate calls, in that order, and approve
 * pushes or read sent codes through the fixture. Dispose takes the machine back offline, restores
 * the saved values and deletes the user's policy key.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Okta.DeviceAccess.Core.Configuration;
using Okta.IdentityService;
using Okta.IdentityService.Bridge;
using Okta.IdentityService.DataContracts;
using Okta.IdentityService.Helpers;
using Okta.IdentityService.InterprocessCommunication;
using Okta.IdentityService.LogonProvider;
using OtpNet;
using Security.Tests.Sdk;
using Xunit;

namespace Security.Tests.Service
{
    /// <summary>
    /// The logon session's online challenges against OrgServer on a free port: the machine is
    /// online and the service's registry values point at OrgServer, both put back after each test.
    /// </summary>
    [Collection(ServiceCollection.Name)]
    public class OnlineLogonTests : IClassFixture<OrgServerFixture>, IDisposable
    {
        /// <summary>
        /// The client ID written to the registry for every test; the matching secret follows, and
        /// the wrong-secret tests replace it.
        /// </summary>
        private const string ClientId = "0oadesktoplogon";
        private const string ClientSecret = "UDkvAUOzerOF4U-C3uJzm5VUSZ_6-XNb";
        /// <summary>
        /// The values PointServiceAtOrg writes; the same names are saved in the constructor and
        /// restored in Dispose.
        /// </summary>
        private static readonly string[] ValueNames = { "OrgUrl", "ClientId", "ClientSecret", "UseDirectAuth" };

        private readonly OrgServerFixture org;
        private readonly string registryPath = ServiceTestContainer.Get<IOktaDeviceAccessConfiguration>().RegistryPath;
        /// <summary>
        /// Each registry value's name paired with the value it had before the test, for Restore.
        /// </summary>
        private readonly (string, object)[] saved;
        private readonly UserAccountName alice;
        /// <summary>
        /// Computes the code sent as the correct one-time password; WrongCode derives a rejected
        /// code from the same generator.
        /// </summary>
        private readonly Totp aliceTotp = new Totp(Base32Encoding.ToBytes("PXJI4OCZUZNSZKOCSOLDXO76HM6T27CI"));
        private readonly IDesktopLogonProvider provider = ServiceTestContainer.Get<IDesktopLogonProvider>();

        public OnlineLogonTests(ServiceTestContainer service, OrgServerFixture org)
        {
            this.org = org;
            ServiceTestContainer.ResetPolicies();
            // Saved before any test writes to the key, so Dispose can put the earlier values back.
            this.saved = ServiceTestContainer.Save(this.registryPath, ValueNames);
            this.alice = service.NewUser(@"CORP\alice");
            Machine.Online = true;
        }

        /// <summary>
        /// The cast requires that the container's machine state is the test type, whose Online flag
        /// the tests set.
        /// </summary>
        private static TestMachineState Machine => (TestMachineState)ServiceTestContainer.Get<IMachineState>();

        public void Dispose()
        {
            Machine.Online = false;
            ServiceTestContainer.Restore(this.registryPath, this.saved);
            // The false argument means no exception is thrown if the user has no policy subkey.
            Registry.LocalMachine.DeleteSubKeyTree($@"{ServiceTestContainer.UserPoliciesPath}\{this.alice.Upn}", false);
        }

        [Fact]
        public async Task IdxLogonOffersEveryEnrolledAuthenticatorAndChecksTheOktaVerifyCode()
        {
            this.PointServiceAtOrg(false, ClientSecret);
            var (sessionId, challenges) = await this.StartAliceLogonAsync();

            // Challenges come in the order asserted here, each shown as its name and response
            // type.
            Assert.Equal(
                new[] { "Okta Verify push notification:External", "Okta Verify one-time password:OTP", "Google Authenticator one-time password:OTP", "Phone sms:OTP", "Email to alice@example.com:ExternalWithOtp" },
                challenges.Select(x => x.ChallengeName + ":" + x.UserResponseType));
            Assert.All(challenges, x => Assert.Equal(MfaChallengeType.Online, x.ChallengeType));
            // Index 1 is the Okta Verify one-time password challenge in the order asserted above.
            var code = challenges[1];
            // InitChallengeAsync returns a tuple whose first item is the result.
            Assert.Equal(ChallengeResponseValidationResult.Success, (await this.provider.InitChallengeAsync(sessionId, code.Id)).Item1);
            // The wrong code fails without ending the challenge; the correct code then succeeds on
            // the same challenge.
            Assert.Equal(ChallengeResponseValidationResult.Failure, await this.provider.ValidateUserResponseAsync(sessionId, code.Id, TotpLogonTests.WrongCode(this.aliceTotp)));
            Assert.Equal(ChallengeResponseValidationResult.Success, await this.provider.ValidateUserResponseAsync(sessionId, code.Id, this.aliceTotp.ComputeTotp()));
        }

        [Fact]
        public async Task IdxPushIsPendingUntilTheUserApprovesIt()
        {
            this.PointServiceAtOrg(false, ClientSecret);
            var (sessionId, challenges) = await this.StartAliceLogonAsync();
            var push = challenges.Single(x => x.UserResponseType == UserResponseType.External);

            Assert.Equal(ChallengeResponseValidationResult.Success, (await this.provider.InitChallengeAsync(sessionId, push.Id)).Item1);
            // A push takes an empty response. Before approval the IDX flow reports Pending, where
            // direct auth reports Retry.
            Assert.Equal(ChallengeResponseValidationResult.Pending, await this.provider.ValidateUserResponseAsync(sessionId, push.Id, string.Empty));
            await this.org.ApprovePush("alice");
            Assert.Equal(ChallengeResponseValidationResult.Success, await this.provider.ValidateUserResponseAsync(sessionId, push.Id, string.Empty));
        }

        [Fact]
        public async Task IdxSmsCodeSentByTheOrgSucceeds()
        {
            this.PointServiceAtOrg(false, ClientSecret);
            var (sessionId, challenges) = await this.StartAliceLogonAsync();
            var phone = challenges.Single(x => x.ChallengeName == "Phone sms");

            Assert.Equal(ChallengeResponseValidationResult.Success, (await this.provider.InitChallengeAsync(sessionId, phone.Id)).Item1);
            // WaitForLine returns the fixture's line for the sent SMS, which ends with the code.
            var sms = this.org.WaitForLine("SMS to +1 555 0100 (alice): code ");
            // The code is taken as the line's last six characters.
            Assert.Equal(ChallengeResponseValidationResult.Success, await this.provider.ValidateUserResponseAsync(sessionId, phone.Id, sms.Substring(sms.Length - 6)));
        }

        [Fact]
        public async Task IdxWithAWrongClientSecretOffersNoOnlineChallengeAndTheLogonGoesOn()
        {
            this.PointServiceAtOrg(false, "wrong-secret");
            // The false argument means no password was given yet, unlike StartAliceLogonAsync.
            var (sessionId, error) = await this.provider.StartUserLogonAsync(@"CORP\alice", false);

            // An empty error means the logon goes on although the org rejected the client.
            Assert.Equal(string.Empty, error);
            this.org.WaitForLine("POST /idx-standin/authenticate -> 401");
            // With no online challenge offered, a password challenge is the only one left.
            var password = Assert.Single(this.provider.GetUserMfaChallengesForSession(sessionId));
            Assert.Equal(UserResponseType.Password, password.UserResponseType);
            Assert.Equal(ChallengeResponseValidationResult.Success, await this.provider.ValidateUserResponseAsync(sessionId, password.Id, "password"));
        }

        [Fact]
        public async Task DirectAuthPushWaitsForTheApprovalAndTheCodeIsChecked()
        {
            this.PointServiceAtOrg(true, ClientSecret);
            // Direct auth is driven through the listener's message handlers, and the cast gives
            // access to them.
            var listener = (LogonListener)ServiceTestContainer.Get<IOktaDeviceAccessLogonListener>();
            var started = await listener.StartLogonMessageHandler(new StartLogonDataContract { UserName = @"CORP\alice", GotPassword = true });
            // Direct auth offers exactly two challenges, a push first and a code second, so the
            // indexes below pick them.
            Assert.Equal(new[] { UserResponseType.External, UserResponseType.OTP }, started.MfaUserChallenges.Select(x => x.UserResponseType).ToArray());
            var push = new ValidateUserResponseDataContract { SessionId = started.SessionId, ChallengeId = started.MfaUserChallenges[0].Id, UserResponse = string.Empty };
            var code = new ValidateUserResponseDataContract { SessionId = started.SessionId, ChallengeId = started.MfaUserChallenges[1].Id, UserResponse = TotpLogonTests.WrongCode(this.aliceTotp) };

            Assert.Equal(ChallengeResponseValidationResult.Success, (await listener.InitChallengeMessageHandlerAsync(new InitChallengeDataContract { SessionId = started.SessionId, ChallengeId = push.ChallengeId })).Result);
            // Before the approval, validating the push asks the caller to try again.
            Assert.Equal(ChallengeResponseValidationResult.Retry, (await listener.ValidateUserResponseMessageHandlerAsync(push)).Result);
            await this.org.ApprovePush("alice");
            Assert.Equal(ChallengeResponseValidationResult.Success, (await listener.ValidateUserResponseMessageHandlerAsync(push)).Result);
            Assert.Equal(ChallengeResponseValidationResult.Failure, (await listener.ValidateUserResponseMessageHandlerAsync(code)).Result);
            // The same request object is sent again with the correct code in it.
            code.UserResponse = this.aliceTotp.ComputeTotp();
            Assert.Equal(ChallengeResponseValidationResult.Success, (await listener.ValidateUserResponseMessageHandlerAsync(code)).Result);
        }

        [Fact]
        public async Task DirectAuthWithAWrongClientSecretFailsThePushAndTheSessionGoesOn()
        {
            this.PointServiceAtOrg(true, "wrong-secret");
            var listener = (LogonListener)ServiceTestContainer.Get<IOktaDeviceAccessLogonListener>();
            var started = await listener.StartLogonMessageHandler(new StartLogonDataContract { UserName = @"CORP\alice", GotPassword = true });

            var push = await listener.InitChallengeMessageHandlerAsync(new InitChallengeDataContract { SessionId = started.SessionId, ChallengeId = started.MfaUserChallenges[0].Id });
            // The org's 401 turns into a failed push and not an exception.
            Assert.Equal(ChallengeResponseValidationResult.Failure, push.Result);
            this.org.WaitForLine("POST /oauth2/v1/oob-authenticate -> 401");
            // A null error shows the session can still be completed, here as cancelled, after the
            // push failed.
            Assert.Null(listener.CompleteLogonMessageHandler(new CompleteLogonDataContract { SessionId = started.SessionId, IsCancelled = true }).ErrorMessage);
        }

        private void PointServiceAtOrg(bool useDirectAuth, string clientSecret)
        {
            // CreateSubKey opens the key if it exists and creates it otherwise.
            using (var key = Registry.LocalMachine.CreateSubKey(this.registryPath))
            {
                key.SetValue("OrgUrl", this.org.Url);
                key.SetValue("ClientId", ClientId);
                key.SetValue("ClientSecret", clientSecret);
                // Stored as the string bool.ToString gives, "True" or "False".
                key.SetValue("UseDirectAuth", useDirectAuth.ToString());
            }
        }

        /// <summary>
        /// A logon with the password already given, so its one step holds the MFA challenges.
        /// </summary>
        private async Task<(string, IMfaUserChallenge[])> StartAliceLogonAsync()
        {
            // The true argument marks the password as already given.
            var (sessionId, error) = await this.provider.StartUserLogonAsync(@"CORP\alice", true);
            Assert.Equal(string.Empty, error);
            return (sessionId, this.provider.GetUserMfaChallengesForSession(sessionId).ToArray());
        }
    }
}
