/*
 * Decides per user whether MFA applies and how many logins stay allowed without enrolled or online
 * factors. Counters and cached decisions live in per-user storage chosen by InitUserPolicies,
 * which must run before other members because IsMfaRequired reads the stored account name.
 * IsMfaRequired checks the local-account exemption first, then the grace period after session
 * lock, then a cached answer. That cached answer is refreshed from the machine's MFA-required list
 * and the user's directory groups.
 */
using Okta.Devices.SDK;
using Okta.Devices.SDK.Extensions;
using Okta.IdentityService.Helpers;
using Okta.IdentityService.Storage;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Okta.IdentityService.Policies
{
    // Purpose: Define Policies the user should have based off SW.OktaDeviceAccess.Lib configuration in system registration.
    //   These are User scope specific policies.
    public class OktaDeviceAccessUserPolicies : IOktaDeviceAccessUserPolicies
    {
        private readonly ILogger logger;
        private readonly IOktaDeviceAccessPolicies oktaDeviceAccessPolicies;
        private readonly IUserPoliciesStorage storage;
        private readonly IActiveDirectoryUtils adUtils;
        private UserAccountName accountName;
        /// <summary>
        /// A cached answer older than this triggers a background refresh in IsMfaRequired.
        /// </summary>
        private readonly TimeSpan IsMfaRequiredRefreshTimeout = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Starts at MinValue, so the first read of a stored answer in this instance always starts
        /// a refresh.
        /// </summary>
        private DateTime isMfaRequiredLastUpdate = DateTime.MinValue;

        public OktaDeviceAccessUserPolicies(ILogger logger, IOktaDeviceAccessPolicies policies, IUserPoliciesStorage storage, IActiveDirectoryUtils adUtils)
        {
            this.logger = logger;
            this.oktaDeviceAccessPolicies = policies;
            this.storage = storage;
            this.adUtils = adUtils;
        }

        public void InitUserPolicies(UserAccountName accountName)
        {
            storage.InitUserPoliciesStorage(accountName.Upn);
            this.accountName = accountName;
            Username = accountName.Upn;
        }

        public string Username { get; private set; }

        public bool IsMfaRequired
        {
            get
            {
                logger.WriteInfoEx($"IsMfaRequired(): islocal={accountName.IsLocalUserAccount} localmfareq={oktaDeviceAccessPolicies.LocalAccountMfaRequired}");
                if (accountName.IsLocalUserAccount && oktaDeviceAccessPolicies.LocalAccountMfaRequired == false)
                {
                    logger.WriteInfoEx($"IsMfaRequired=false (not required for local account)");
                    return false;
                }

                int gracePeriod = oktaDeviceAccessPolicies.MfaGracePeriodInMinutes;
                logger.WriteInfoEx($"Current MFAGracePeriod={gracePeriod}, lock time is ${storage.SessionLockTime}");
                if (gracePeriod > 0)
                {
                    // Example: with a 60-minute grace period and a lock 45 minutes ago, 45 < 60
                    // and MFA is skipped. A period of 0 or less turns the grace period off.
                    if (DateTime.UtcNow.Subtract(storage.SessionLockTime).TotalMinutes < gracePeriod)
                    {
                        logger.WriteInfoEx($"IsMfaRequired=false (not required because still within grace period)");
                        return false;
                    }
                }

                bool? isMfaRequired = storage.IsMfaRequired;
                if (isMfaRequired == null)
                {
                    // With no stored answer the lookup runs synchronously, so the first call may
                    // wait on a directory query.
                    isMfaRequired = UpdateCachedIsMfaRequired();
                }
                else if (DateTime.Now.Subtract(isMfaRequiredLastUpdate) > IsMfaRequiredRefreshTimeout)
                {
                    // The stale cached value is returned now. The refreshed answer is stored for
                    // later reads.
                    Task.Factory.StartNew(() => UpdateCachedIsMfaRequired());
                }

                bool result = (bool)isMfaRequired;
                logger.WriteInfoEx($"IsMfaRequired={result}");
                return result;
            }
        }

        public int LoginsWithoutEnrolledFactorsCounter
        {
            // A missing counter is written back as 0 before being returned, so the first read also
            // sets up storage.
            get => (storage.LoginsWithoutEnrolledFactorsCounter == null) ? (int)(storage.LoginsWithoutEnrolledFactorsCounter = 0) : (int)storage.LoginsWithoutEnrolledFactorsCounter;
        }

        public int LoginsRemainingWithoutEnrolledFactorsCounter
        {
            // Example: maximum 50 and counter 12 gives 38. If the counter passes the maximum, the
            // result is negative.
            get => oktaDeviceAccessPolicies.MaxLoginsWithoutEnrolledFactors - LoginsWithoutEnrolledFactorsCounter;
        }

        public int LoginsWithOfflineFactorCounter
        {
            get => (storage.LoginsWithOfflineFactorCounter == null) ? (int)(storage.LoginsWithOfflineFactorCounter = 0) : (int)storage.LoginsWithOfflineFactorCounter;
        }

        /// <summary>
        /// The counter is only compared when MFA is required. Otherwise login is allowed without
        /// reading it.
        /// </summary>
        public bool IsLoginAllowed => !IsMfaRequired || LoginsWithoutEnrolledFactorsCounter < oktaDeviceAccessPolicies.MaxLoginsWithoutEnrolledFactors;

        public bool IsOfflineLoginAllowed => !IsMfaRequired || LoginsWithOfflineFactorCounter < oktaDeviceAccessPolicies.MaxLoginsWithOfflineFactor;

        public string MappedUsername => storage.MappedUsername ?? string.Empty;

        public string LastUsedOnlineChallengeId { get => storage.LastUsedOnlineChallengeId; set => storage.LastUsedOnlineChallengeId = value; }

        public string LastUsedOfflineChallengeId { get => storage.LastUsedOfflineChallengeId; set => storage.LastUsedOfflineChallengeId = value; }

        public void SetLoginsWithoutEnrolledFactorsCounter(int newValue)
        {
            storage.LoginsWithoutEnrolledFactorsCounter = newValue;
        }

        public void SetLoginsWithOfflineFactorCounter(int newValue)
        {
            storage.LoginsWithOfflineFactorCounter = newValue;
        }

        private bool IsUserInMfaRequiredList()
        {
            var list = oktaDeviceAccessPolicies.MfaRequiredList.ToArray();

            logger.WriteInfoEx("User Hidden: MFA req list: Hidden");
            // An empty list exempts everyone, while a list with only "*" covers everyone. A "*"
            // among other entries is not treated as a wildcard.
            if (list.Length == 0)
            {
                return false;
            }

            if (list.Length == 1 && list[0] == "*")
            {
                return true;
            }

            // Entries with "@" are treated as user names. An entry matches when it starts with
            // Username, ignoring case.
            if (!string.IsNullOrEmpty(Array.Find(list, item => item.Contains("@") && item.StartsWith(Username, StringComparison.InvariantCultureIgnoreCase))))
            {
                logger.WriteInfoEx($"User Hidden: MFA req list: found user in the list");
                return true;
            }

            // This is an optimization to not do domain-joined checks and AD lookups for local accounts
            if (accountName.IsLocalUserAccount)
            {
                logger.WriteInfoEx($"User Hidden: MFA req list: not required");
                return false;
            }

            // Group names come from a recursive lookup, so membership through nested groups
            // counts. Only entries without "@" are compared, by exact name ignoring case.
            var groups = adUtils.GetRecursiveGroupsForUser(accountName.Username);
            foreach (var groupName in groups)
            {
                var found = Array.Find(list, item => !item.Contains("@") && string.Compare(item, groupName, StringComparison.InvariantCultureIgnoreCase) == 0);
                if (!string.IsNullOrEmpty(found))
                {
                    logger.WriteInfoEx($"User Hidden: MFA req list: found user's group {found} in the group list");
                    return true;
                }
            }

            logger.WriteInfoEx($"User Hidden: MFA req list: not required");
            return false;
        }

        private bool UpdateCachedIsMfaRequired()
        {
            // Starts as true so a failed lookup requires MFA. On failure, storage and the
            // timestamp stay unchanged, so a later read tries again.
            bool result = true;

            // if the lookup fails, MFA is treated as required; if we fail to update, we will retry in 10 minutes
            try
            {
                result = IsUserInMfaRequiredList();
                storage.IsMfaRequired = result;
                isMfaRequiredLastUpdate = DateTime.Now;
            }
            catch (Exception ex)
            {
                logger.WriteWarningEx($"Exception in UpdateCachedIsMfaRequired(): {ex}");
            }

            return result;
        }
    }
}
