using Okta.IdentityService.Helpers;

namespace Okta.IdentityService.Policies
{
    /// <summary>
    /// This interface exposes logged-in user policies.
    /// </summary>
    public interface IOktaDeviceAccessUserPolicies
    {
        /// <summary>
        /// Must be called before any other member is read, because all values are for the user
        /// given here.
        /// </summary>
        void InitUserPolicies(UserAccountName username);

        /// <summary>
        /// User Name.
        /// </summary>
        string Username { get; }

        /// <summary>
        /// True, user must do MFA to logon, False - otherwise.
        /// </summary>
        bool IsMfaRequired { get; }

        /// <summary>
        /// It shows how many times user logged in without MFA factors: TOTP, SmartCard.
        /// </summary>
        int LoginsWithoutEnrolledFactorsCounter { get; }

        /// <summary>
        /// How many remaining attempts left to enroll MFA factor
        /// </summary>
        int LoginsRemainingWithoutEnrolledFactorsCounter { get; }

        /// <summary>
        /// Shows how many times the logged-in user used offline factor, to authenticate.
        /// </summary>
        int LoginsWithOfflineFactorCounter { get; }

        /// <summary>
        /// If set to false, a user's logins are not allowed and user tile is not shown.
        /// </summary>
        bool IsLoginAllowed { get; }

        /// <summary>
        /// if set to false, user won't be able to use TOTP.
        /// </summary>
        bool IsOfflineLoginAllowed { get; }

        /// <summary>
        /// Mapped username
        /// </summary>
        string MappedUsername { get; }

        /// <summary>
        /// Last used online challenge. Data storage for Online Hello(ex. FIDO2Challenge)
        /// </summary>
        string LastUsedOnlineChallengeId { get; set; }

        /// <summary>
        /// Last used offline challenge. Data storage for Offline Hello(ex. ROPCChallengeHello)
        /// </summary>
        string LastUsedOfflineChallengeId { get; set; }

        /// <summary>
        /// Replaces the stored count rather than adding to it, so the caller computes the new value
        /// itself.
        /// </summary>
        void SetLoginsWithoutEnrolledFactorsCounter(int newValue);

        /// <summary>
        /// Replaces the stored count of offline-factor logons; the caller supplies the full new
        /// value.
        /// </summary>
        void SetLoginsWithOfflineFactorCounter(int newValue);
    }
}
