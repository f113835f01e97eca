using System.Collections.Generic;

namespace Okta.IdentityService.Policies
{
    /// <summary>
    /// This interface exposes the logon service policies.
    /// </summary>
    public interface IOktaDeviceAccessPolicies
    {
        /// <summary>
        ///  It defines number of logons with offline factors. Zero - disabled.
        /// </summary>
        int MaxLoginsWithOfflineFactor { get; }

        /// <summary>
        ///  It defines number of logins. Zero - disabled.
        /// </summary>
        int MaxLoginsWithoutEnrolledFactors { get; }

        /// <summary>
        ///  It defines a list of groups; members must complete MFA before logon.
        /// </summary>
        IEnumerable<string> MfaRequiredList { get; }

        /// <summary>
        /// Grace period in minutes, where local users don't need to do MFA on first logon.
        /// </summary>
        int MfaGracePeriodInMinutes { get; }

        /// <summary>
        /// PCI Agent Required.
        /// </summary>
        bool PciComplianceRequired { get; }

        /// <summary>
        /// Offline login is allowed.
        /// </summary>
        bool OfflineLoginAllowed { get; }

        /// <summary>
        /// Local windows users must do MFA.
        /// </summary>
        bool LocalAccountMfaRequired { get; }

        /// <summary>
        /// User contact information.
        /// </summary>
        string AdminContactInfo { get; }
    }
}
