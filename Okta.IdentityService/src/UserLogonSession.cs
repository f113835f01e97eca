using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using Okta.DeviceAccess.Core.Configuration;
using Okta.DeviceAccess.Core.DataContracts;
using Okta.DeviceAccess.Core.Helpers;
using Okta.DeviceAccess.Core.Logging;
using Okta.DeviceAccess.Core.Telemetry;
using Okta.DeviceAccess.Core.Types;
using Okta.Devices.SDK;
using Okta.Devices.SDK.Extensions;
using Okta.IdentityService.Bridge;
using Okta.IdentityService.Helpers;
using Okta.IdentityService.Injector;
using Okta.IdentityService.MfaUserChallenge;
using Okta.IdentityService.OnlineFactorManager;
using Okta.IdentityService.Policies;

// Custom name for better understanding;
// The mapping user name is used to search the okta user during direct auth online-factors
using MappingUsername = System.String;

namespace Okta.IdentityService
{
    /// <summary>
    /// One logon attempt. StartLogonAsync must run first: it builds the ordered steps that
    /// ValidateUserResponseAsync walks, and CompleteLogon closes the telemetry activity and updates
    /// counters.
    /// </summary>
    public class UserLogonSession : IUserLogonSession
    {
        private string sessionId;
        private UserAccountName userAccountName;
        private bool gotPassword;
        private bool isMfaRequired;
        private List<IMfaUserChallenge> mfaUserChallenges; // current mfa challenges to present to the user as options. Can be one or many

        // the user policies
        private IOktaDeviceAccessUserPolicies userPolicies;

        // the machine (org) policies
        private IOktaDeviceAccessPolicies oktaDeviceAccessPolicies;

        private readonly IOktaDeviceAccessFileLogger logger;
        private readonly IMachineState localMachineState;
        private readonly IStorageManager storageManager;
        private readonly IOktaDeviceAccessDependencyContainer oktaDeviceAccessDependencyContainer;
        private readonly IOktaDeviceAccessConfiguration oktaDeviceAccessConfiguration;
        private readonly IActivityManager activityManager;
        private IMfaUserChallenge selectedMfaUserChallenge;
        private string traceId;
        private List<List<IMfaUserChallenge>> authenticationSteps;
        private int currentStep;
        private bool haveOfflineFactors;
        private bool haveOnlineFactors;
        private List<IMfaUserChallenge> fulfilledChallenges;
        private readonly string MessageLoginDeniedNoFactors = "CONTACT AN ADMINISTRATOR TO SIGN IN\n\nYour organization requires an MFA method to verify your identity. You don’t have an MFA method set up.\n\nAn administrator must update your machine.";
        private readonly string MessageLoginDeniedNoOfflineFactors = "CONTACT AN ADMINISTRATOR TO SIGN IN\n\nYour organization requires an offline method to verify your identity. You don’t have an offline method set up.\n\nAn administrator must update your machine.";
        private readonly string MessageOfflineLoginDenied = "CONTACT AN ADMINISTRATOR TO SIGN IN\n\nYou can’t sign in with an offline method.\n\nAn administrator must update your machine.";

        // Some messages the helper application can use
        private readonly string MessageInvalidUsername = "Invalid user name";

        public UserLogonSession(
            IOktaDeviceAccessFileLogger logger,
            IMachineState localMachineState,
            IStorageManager storageManager,
            IOktaDeviceAccessDependencyContainer oktaDeviceAccessDependency,
            IOktaDeviceAccessConfiguration oktaDeviceAccessConfig,
            IActivityManager activityManager,
            IOktaDeviceAccessPolicies policies)
        {
            this.sessionId = string.Empty;
            this.localMachineState = localMachineState;
            this.storageManager = storageManager;

            this.logger = logger;
            this.oktaDeviceAccessDependencyContainer = oktaDeviceAccessDependency;
            this.oktaDeviceAccessConfiguration = oktaDeviceAccessConfig;
            this.activityManager = activityManager;
            this.oktaDeviceAccessPolicies = policies;

            // Admin contact details are appended to all three denial messages once, here, so every
            // later denial shows them.
            var adminInfo = this.oktaDeviceAccessPolicies.AdminContactInfo;
            if (string.IsNullOrEmpty(adminInfo) == false)
            {
                var delimiter = new string('━', 19);
                this.MessageLoginDeniedNoFactors = $"{this.MessageLoginDeniedNoFactors}\n\n{delimiter}\n\n{adminInfo}";
                this.MessageLoginDeniedNoOfflineFactors = $"{this.MessageLoginDeniedNoOfflineFactors}\n\n{delimiter}\n\n{adminInfo}";
                this.MessageOfflineLoginDenied = $"{this.MessageOfflineLoginDenied}\n\n{delimiter}\n\n{adminInfo}";
            }
        }

        public string SessionId
        {
            get { return this.sessionId; }
        }

        public UserAccountName UserAccountName
        {
            get { return this.userAccountName; }
        }

        public IEnumerable<IMfaUserChallenge> MfaChallenges
        {
            get { return this.mfaUserChallenges; }
        }

        /// <summary>
        /// Chosen by the network state at the moment of the call, so the default can switch between
        /// online and offline ids as connectivity changes. Never returns null.
        /// </summary>
        public string DefaultMfaChallengeId
        {
            get
            {
                // Reads userPolicies, so this is only valid after StartLogonAsync has set them.
                string id = this.localMachineState.IsNetworkAvailable()
                    ? this.userPolicies.LastUsedOnlineChallengeId
                    : this.userPolicies.LastUsedOfflineChallengeId;

                id = id ?? "";
                this.logger.WriteInfo("DefaultMfaChallengeId=" + id);

                return id;
            }
        }

        public async Task<(bool Successful, string StatusMessage)> StartLogonAsync(string userName, bool gotPassword)
        {
            // Returns before any state or telemetry is touched, so no activity is left open for a
            // blank name.
            if (string.IsNullOrWhiteSpace(userName))
            {
                return (false, this.MessageInvalidUsername);
            }

            this.gotPassword = gotPassword;
            this.userAccountName = new UserAccountName(this.localMachineState, userName);
            this.mfaUserChallenges = new List<IMfaUserChallenge>();
            this.authenticationSteps = new List<List<IMfaUserChallenge>>();
            this.fulfilledChallenges = new List<IMfaUserChallenge>();

            this.logger.WriteInfo($"User logon session started for user; gotPassword={gotPassword}, localAccount={this.UserAccountName.IsLocalUserAccount}");

            // The activity starts while sessionId is still the previous value (empty on a new
            // instance); the new GUID is assigned only after the policy checks pass.
            this.traceId = this.activityManager.StartActivity(
                ActivityType.Authentication,
                true,
                ("SessionId", this.sessionId));

            // retrieve user specific policies
            this.userPolicies = this.oktaDeviceAccessDependencyContainer.GetInstance<IOktaDeviceAccessUserPolicies>();
            // Policies must load before the steps are built: IsMfaRequired, IsOfflineLoginAllowed
            // and MappedUsername all steer which challenges are offered.
            this.userPolicies.InitUserPolicies(this.userAccountName);

            this.logger.WriteInfo($"Policies retrieved: {this.userPolicies.LoginsWithOfflineFactorCounter} | {this.userPolicies.LoginsWithoutEnrolledFactorsCounter} | Username set: {!string.IsNullOrEmpty(this.userPolicies.Username)}");

            this.isMfaRequired = this.userPolicies.IsMfaRequired;

            // what challenges does this user need to pass?
            await this.PopulateAuthenticationStepsForUser();

            // can this user login on this machine? While this is not strictly true (a user can login to an online-only machine, but we must enforce policy)
            (bool shouldAllowLogon, string loginMessage) = this.CanUserLogin();
            if (!shouldAllowLogon)
            {
                this.logger.WriteWarning($"User is not allowed to login by policy");

                // write the full details. The parameter 'loginMessage' will be displayed to the user
                this.logger.WriteInfo($"user message: {loginMessage}");
                // A denied logon ends the telemetry activity here; CompleteLogon is not needed to
                // close it.
                this.activityManager.EndActivity(this.traceId, ActivityStatus.Failed, ("ErrorMessage", loginMessage));
                return (shouldAllowLogon, loginMessage);
            }

            // reinit state
            this.currentStep = 0;

            // With a password already given and MFA not required there are zero steps, and
            // mfaUserChallenges stays an empty list.
            if (this.authenticationSteps.Count() > 0)
            {
                this.mfaUserChallenges = this.authenticationSteps[this.currentStep];
            }

            // new session
            this.sessionId = Guid.NewGuid().ToString();

            return (true, string.Empty);
        }


        /// <summary>
        /// CompleteLogon is invoked once this session has finished.
        /// After this this instance is released
        /// </summary>
        /// <param name="result">The logon result; 0 means success.</param>
        /// <param name="isCancelled">Whether the logon was cancelled.</param>
        public void CompleteLogon(int result, bool isCancelled)
        {
            if (isCancelled)
            {
                this.logger.WriteVerbose("Cancelling session logon...");
                this.activityManager.EndActivity(this.traceId, ActivityStatus.Cancelled);
                return;
            }

            // Any non-zero result counts as a failure in telemetry.
            this.activityManager.EndActivity(this.traceId, result == 0 ? ActivityStatus.Succeeded : ActivityStatus.Failed);

            // Update factor counter if applicable
            if (result == 0)
            {
                // Counters change only after a successful, non-cancelled logon, and only from
                // fulfilledChallenges.
                this.EnsureFactorCounterUpdated();
            }
        }

        public async Task<ChallengeResponseValidationResult> ValidateUserResponseAsync(string challengeId, string response)
        {
            // determine which challenge we want to validate
            this.logger.WriteInfo($"Validate: challenge ID");
            var challenge = this.GetMfaUserChallenge(challengeId);

            // Failed answers leave currentStep unchanged, so the same step can be retried without
            // limit here.
            var result = await challenge.ValidateResponseAsync(response);

            this.logger.WriteInfo($"Validate challege: '{challenge.ChallengeName}':{challenge.UserResponseType}:{challenge.ChallengeType} Result={result}");
            this.activityManager.UpdateActivityMetadata(
                this.traceId,
                ($"{challenge.ChallengeType}|{challenge.UserResponseType}", result));

            if (result != ChallengeResponseValidationResult.Success)
            {
                this.logger.WriteWarning($"Challenge failed: {result}");
                return result;
            }

            // Successful, keep track of the fulfilled challenged, so we can track which ones we've used
            this.fulfilledChallenges.Add(challenge);

            this.logger.WriteInfo($"Completed step {this.currentStep} successfully");

            // ready for next step?
            this.currentStep += 1;
            // Example: with a password step and an MFA step there are two steps; the first valid
            // answer moves to step 1 and returns SuccessNewChallenge; the second moves past the end
            // and returns Success.
            if (this.currentStep < this.authenticationSteps.Count())
            {
                // This logs the challenge count of the step just completed, since
                // mfaUserChallenges is replaced on the next line.
                this.logger.WriteInfo($"Moving on to step {this.currentStep} with {this.mfaUserChallenges.Count} challenges...");
                this.mfaUserChallenges = this.authenticationSteps[this.currentStep];
                result = ChallengeResponseValidationResult.SuccessNewChallenge;
            }
            else
            {
                // persist last used mfa challenge
                if (challenge.ChallengeType == MfaChallengeType.Online)
                {
                    // Only the challenge that completes the final step is recorded as last used,
                    // so a password-only flow records a password challenge id.
                    this.userPolicies.LastUsedOnlineChallengeId = challenge.Id;
                }
                else
                {
                    this.userPolicies.LastUsedOfflineChallengeId = challenge.Id;
                }

                this.logger.WriteInfo("All steps have been validated successfully");
            }

            return result;
        }

        // used to present a selected challenge to the OS for further user interaction
        // for example for display of a Yubikey tap prompt or an Adaptive OV push
        public async Task<(ChallengeResponseValidationResult responseValidationResult, string challengeName)> InitChallengeAsync(
            string challengeId)
        {
            this.logger.WriteInfo($"Init challenge: challenge");
            var challenge = this.GetMfaUserChallenge(challengeId);
            // Only one challenge stays active; switching options cancels the earlier one before
            // starting the new one.
            if (this.selectedMfaUserChallenge != null)
            {
                // user changed mind, cancel the active challenge
                await this.selectedMfaUserChallenge.CancelChallengeAsync();
            }

            this.selectedMfaUserChallenge = challenge;

            // initiate the challenge so the web authn device can get prepared
            var initResult = await challenge.InitChallengeAsync();

            this.logger.WriteInfo($"Init challege: '{challenge.ChallengeName}':{challenge.UserResponseType}:{challenge.ChallengeType} Result={initResult.responseValidationResult} (msg={initResult.challengeName})");
            return (initResult.responseValidationResult, initResult.challengeName);
        }

        /// <summary>
        /// Finds the challenge with the given id among the challenges of the current step.
        /// </summary>
        private IMfaUserChallenge GetMfaUserChallenge(string challengeId)
        {
            // Lookup covers only the current step, so an id from an earlier or later step throws
            // InvalidOperationException.
            challengeId.EnsureNotNullOrBlank(nameof(challengeId));

            // return the challenge with this id
            var challenge = this.mfaUserChallenges.Find(i => string.Compare(i.Id, challengeId, StringComparison.OrdinalIgnoreCase) == 0);
            if (challenge == null)
            {
                // The id is left out of the message so it does not reach logs.
                throw new InvalidOperationException("Failed to find MFA challenge for ID=HIDDEN");
            }

            this.logger.WriteVerbose($"Found challenge");

            return challenge;
        }

        // defines how many steps and the requirements for each step a successdul authentication needs
        // the challenges defined in each step can be authenticated in an "OR" security level
        // all steps must be completed in an "AND" security level for the authentication to be complete
        // if any of the authentication steps fail in an "AND" chain, then the whole authentication flow fails
        private async Task PopulateAuthenticationStepsForUser()
        {
            // if we have already verified a password, the password step is skipped
            if (!this.gotPassword)
            {
                //< STEP 1 >
                var challenge = this.oktaDeviceAccessDependencyContainer.GetInstance<IPasswordUserChallenge>();
                // Initialized right away, not at validation time, so that preparation finishes
                // before the user answers.
                challenge.Initialize(this.userAccountName.Upn, null); // attempt to init as early as possible so the crypto can be changed.
                this.authenticationSteps.Add(new List<IMfaUserChallenge> { challenge });
                //< /STEP 1 >
            }

            // add mfa steps
            if (this.isMfaRequired)
            {
                // Offline factors are loaded first, but online ones come first in the combined
                // step, so their order in the list shows online options before offline ones.
                List<IMfaUserChallenge> offlineMfaChallenges = await this.GetOfflineMfaChallengesForUser();
                List<IMfaUserChallenge> onlineMfaChallenges = await this.GetOnlineMfaChallengesForUser();

                // These flags stay false when MFA is not required, which changes both the denial
                // message and the counter updates.
                this.haveOfflineFactors = offlineMfaChallenges.Count > 0;
                this.haveOnlineFactors = onlineMfaChallenges.Count > 0;

                var allMfaChallenges = new List<IMfaUserChallenge>();
                allMfaChallenges.AddRange(onlineMfaChallenges);
                allMfaChallenges.AddRange(offlineMfaChallenges);

                // When MFA is required but no factor was found, no MFA step is added; the logon
                // can then finish with the password alone and is counted by
                // EnsureFactorCounterUpdated.
                if (allMfaChallenges.Count() > 0)
                {
                    // online and offline challenges are offered together in one step
                    this.authenticationSteps.Add(allMfaChallenges);
                }
            }

            // dump the steps to the log
            this.logger.WriteInfo($"User has to provide {this.authenticationSteps.Count()}-step authentication");
            for (int i = 0; i < this.authenticationSteps.Count(); i++)
            {
                this.logger.WriteInfo($"Challenges for step {i}:");
                foreach (var challenge in this.authenticationSteps[i])
                {
                    this.logger.WriteInfo($"  '{challenge.ChallengeName}':{challenge.UserResponseType}:{challenge.ChallengeType}");
                }
            }
        }

        private async Task<List<IMfaUserChallenge>> GetOfflineMfaChallengesForUser()
        {
            var challenges = new List<IMfaUserChallenge>();
            // Offline factors are dropped entirely once the policy forbids offline login, so
            // haveOfflineFactors becomes false too.
            if (!this.userPolicies.IsOfflineLoginAllowed)
            {
                // max login count reached => enforce login only using online/password factors
                return challenges;
            }

            var allUserEnrolledFactorsList = await this.storageManager.GetAllAsync<UserEnrolledFactor>();
            var active = allUserEnrolledFactorsList
                .Where(x => x.UserName.Equals(this.userAccountName.Upn, StringComparison.CurrentCultureIgnoreCase) && x.Status == OfflineFactorStatus.Active);

            active.ToList().ForEach(userEnrolledFactor =>
            {
                IOfflineMfaUserChallenge offlineMfaUserChallenge;
                // Any type other than YubiKey is treated as a one-time code factor.
                if (userEnrolledFactor.Type != OfflineFactorType.YubiKey)
                {
                    offlineMfaUserChallenge = this.oktaDeviceAccessDependencyContainer.GetInstance<ITotpMfaUserChallenge>();
                }
                else
                {
                    offlineMfaUserChallenge = this.oktaDeviceAccessDependencyContainer.GetInstance<IYubiKeyMfaUserChallenge>();
                }

                // initialize the offline mfa user challenge with offline factor
                offlineMfaUserChallenge.Initialize(this.userAccountName.Upn, userEnrolledFactor);

                challenges.Add(offlineMfaUserChallenge);
            });

            return challenges;
        }

        private async Task<List<IMfaUserChallenge>> GetOnlineMfaChallengesForUser()
        {
            var challenges = new List<IMfaUserChallenge>();
            if (!this.localMachineState.IsNetworkAvailable())
            {
                this.logger.WriteWarning("Skip getting online factors because network is OFFLINE");
                return challenges;
            }

            // Search for the mapped user to user the online factors
            var userMappingName = this.userPolicies.MappedUsername;
            // A blank mapped name falls back to the local account name for the online lookup.
            MappingUsername onlineAuthenticationUserName = string.IsNullOrWhiteSpace(userMappingName) ? this.userAccountName.Username : userMappingName;

            // Direct auth always offers both push and one-time code without asking the server
            // which factors are enrolled, so haveOnlineFactors is true whenever the network is up.
            if (this.oktaDeviceAccessConfiguration.UseDirectAuth)
            {
                var directAuthOvPushFactor = this.oktaDeviceAccessDependencyContainer.GetInstance<IDirectAuthOvPushChallenge>();
                var directAuthOvTotpFactor = this.oktaDeviceAccessDependencyContainer.GetInstance<IDirectAuthOvTotpChallenge>();

                directAuthOvPushFactor.Initialize(onlineAuthenticationUserName);
                directAuthOvTotpFactor.Initialize(onlineAuthenticationUserName);

                challenges.Add(directAuthOvPushFactor);
                challenges.Add(directAuthOvTotpFactor);
                return challenges;
            }

            // used via REST API.
            var onlineFactorManager = this.oktaDeviceAccessDependencyContainer.GetInstance<IOnlineFactorManager>();
            var allOnlineFactorsOfUser = await onlineFactorManager.GetAllOnlineFactorsAsync(onlineAuthenticationUserName);
            allOnlineFactorsOfUser.ToList().ForEach(x =>
            {
                var onlineMfaUserChallenge = this.oktaDeviceAccessDependencyContainer.GetInstance<IOnlineMfaUserChallenge>();
                // The REST challenge is given the local user name, not the mapped name used for
                // the lookup.
                onlineMfaUserChallenge.Initialize(onlineFactorManager, x, this.userAccountName.Username);
                challenges.Add(onlineMfaUserChallenge);
            });

            return challenges;
        }

        /// <summary>
        /// Ensures LoginsWithoutEnrolledFactorsCounter and LoginsWithOfflineFactorCounter for logged in user are properly updated.
        /// The method is called after successful logon (after all authentication steps completed).
        /// </summary>
        private void EnsureFactorCounterUpdated()
        {
            // Counters are left unchanged when MFA is not required.
            if (this.isMfaRequired is false)
            {
                // MFA not required, skip updating the counters since policy value will not be used.
                this.logger.WriteInfo($"MFA not required, skip updating the factors counter");
                return;
            }

            int currentChallengeNum = 0;

            if (this.gotPassword is false)
            {
                currentChallengeNum++;
                // With no password in hand, step 0 is always the password challenge, so MFA
                // results begin at index 1.
                var firstChallenge = this.fulfilledChallenges[0];

                // if password-only, increment weak login counter
                if (this.fulfilledChallenges.Count == 1 && firstChallenge.UserResponseType == UserResponseType.Password)
                {
                    this.userPolicies.SetLoginsWithoutEnrolledFactorsCounter(this.userPolicies.LoginsWithoutEnrolledFactorsCounter + 1);
                    this.logger.WriteInfo($"Password-only login detected for MFA required user. Counter LoginsWithoutEnrolledFactorsCounter increased, new value={this.userPolicies.LoginsWithoutEnrolledFactorsCounter}");
                    return;
                }
            }

            // Reached when MFA steps were skipped, either no factors were found or the password
            // was given in advance with no MFA step. Example: gotPassword true and zero fulfilled
            // challenges gives 0 >= 0.
            if (currentChallengeNum >= this.fulfilledChallenges.Count)
            {
                // The user unlocked the account with only the first challenge (OS credential, e.g. password)
                // Increase the counter for forcing the user to unlock with the factors (mfa)
                this.userPolicies.SetLoginsWithoutEnrolledFactorsCounter(this.userPolicies.LoginsWithoutEnrolledFactorsCounter + 1);
                this.logger.WriteInfo($"Password-only login detected for MFA required user. Counter LoginsWithoutEnrolledFactorsCounter increased, new value={this.userPolicies.LoginsWithoutEnrolledFactorsCounter}");
                return;
            }

            // Only the first MFA challenge decides the kind of logon; there is at most one MFA
            // step.
            if (this.fulfilledChallenges[currentChallengeNum].ChallengeType == MfaChallengeType.Offline)
            {
                // Increase counter for successful offline login
                this.userPolicies.SetLoginsWithOfflineFactorCounter(this.userPolicies.LoginsWithOfflineFactorCounter + 1);
                this.logger.WriteInfo($"Offline login detected for MFA required user. Counter LoginsWithOfflineFactorCounter increased, new value={this.userPolicies.LoginsWithOfflineFactorCounter}");

                // Check online availability when login is done using offline factor
                if (this.localMachineState.IsNetworkAvailable() && !this.haveOnlineFactors)
                {
                    // Online factors are not available for login
                    this.userPolicies.SetLoginsWithoutEnrolledFactorsCounter(this.userPolicies.LoginsWithoutEnrolledFactorsCounter + 1);
                    this.logger.WriteInfo($"Offline login detected when online and no online factors available for MFA required user. Counter LoginsWithoutEnrolledFactorsCounter increased, new value={this.userPolicies.LoginsWithoutEnrolledFactorsCounter}");
                }
            }
            else
            {
                // Successful online login, reset LoginsWithOfflineFactorCounter
                this.userPolicies.SetLoginsWithOfflineFactorCounter(0);
                this.logger.WriteInfo($"Online factor login detected for MFA required user. Counter LoginsWithOfflineFactorCounter is reset, new value={this.userPolicies.LoginsWithOfflineFactorCounter}");

                // Even if this is successful online login, check is offline factor is enrolled
                if (this.haveOfflineFactors is false)
                {
                    // If not enrolled (eg. OT is not configured), increase LoginsWithoutEnrolledFactorsCounter.
                    this.userPolicies.SetLoginsWithoutEnrolledFactorsCounter(this.userPolicies.LoginsWithoutEnrolledFactorsCounter + 1);
                    this.logger.WriteInfo($"Offline factor not enrolled for MFA required user. Counter LoginsWithoutEnrolledFactorsCounter increased, new value={this.userPolicies.LoginsWithoutEnrolledFactorsCounter}");
                }
                else
                {
                    // Offline factor enrolled.
                    // This login succeeded with the factors, so reset the counter
                    this.userPolicies.SetLoginsWithoutEnrolledFactorsCounter(0);
                    this.logger.WriteInfo($"Online and offline factors enrolled for MFA required user. Counter LoginsWithoutEnrolledFactorsCounter reset, new value={this.userPolicies.LoginsWithoutEnrolledFactorsCounter}");
                }
            }
        }

        // == PRIVATE METHODS == 

        private (bool, string) CanUserLogin()
        {
            // check base login config-option
            if (!this.userPolicies.IsLoginAllowed)
            {
                // The message choice seems reversed: the "no factors" text is shown when offline
                // factors exist.
                return (false, this.haveOfflineFactors ? this.MessageLoginDeniedNoFactors : this.MessageLoginDeniedNoOfflineFactors);
            }

            // check against offline login config-option
            if (!this.userPolicies.IsOfflineLoginAllowed)
            {
                // user configured with max login atempts for offline login
                // allow login only with online factors
                // we assume is enforced when the machine is online since it would allow for unlimited offline logins
                // if someone knows how to detect AD is unavailable and we are "running on battery", then we can allow offline login.
                if (!(this.localMachineState.IsNetworkAvailable() && this.haveOnlineFactors))
                {
                    return (false, this.MessageOfflineLoginDenied);
                }
            }

            return (true, string.Empty);
        }
    }
}
