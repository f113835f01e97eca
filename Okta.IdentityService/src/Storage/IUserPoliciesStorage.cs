using System;

namespace Okta.IdentityService.Storage
{
    /// <summary>
    /// Per-user persisted values. InitUserPoliciesStorage picks the user and must precede the other
    /// members. A null nullable value means nothing is stored yet.
    /// </summary>
    public interface IUserPoliciesStorage
    {
        /// <summary>
        /// Init
        /// </summary>
        void InitUserPoliciesStorage(string userName);

        /// <summary>
        /// True, user must do MFA to logon, False - otherwise.
        /// </summary>
        bool? IsMfaRequired { get; set; }

        /// <summary>
        /// It shows how many times user logged in without MFA factors: TOTP, SmartCard.
        /// </summary>
        int? LoginsWithoutEnrolledFactorsCounter { get; set; }

        /// <summary>
        /// Shows how many times the logged-in user used offline factor, to authenticate.
        /// </summary>
        int? LoginsWithOfflineFactorCounter { get; set; }

        /// <summary>
        /// Mapped username.
        /// </summary>
        string MappedUsername { get; set; }

        /// <summary>
        /// Last used online challenge. Data storage for Online Hello(ex. FIDO2Challenge) 
        /// </summary>
        string LastUsedOnlineChallengeId { get; set; }

        /// <summary>
        /// Last used offline challenge. Data storage for Offline Hello(ex. ROPCChallengeHello)
        /// </summary>
        string LastUsedOfflineChallengeId { get; set; }

        /// <summary>
        /// Grace period time.
        /// </summary>
        DateTime SessionLockTime { get; set; }
    }
}
