using Okta.DeviceAccess.Core.DataContracts;
using Okta.DeviceAccess.Core.Types;
using System.Threading.Tasks;

namespace Okta.IdentityService.FactorManagementHandler
{
    /// <summary>
    /// Interface for handling an generic offline factor.
    /// </summary>
    internal interface IFactorManagementHandler
    {
        /// <summary>
        /// Retrieve the FactorType for the Handler.
        /// </summary>
        OfflineFactorType FactorType { get; }

        /// <summary>
        /// Enrolled Factor ID to return to Logon Provider.
        /// </summary>
        MfaUserChallenge.UserEnrolledFactor EnrolledFactor { get; set; }

        /// <summary>
        /// Handles the creation of an factor
        /// </summary>
        /// <param name="displayName">The display name to give the factor.</param>
        /// <returns>The enrolled factor</returns>
        Task<(MfaUserChallenge.UserEnrolledFactor, ResultCode, string)> CreateFactorAsync(string displayName);

        /// <summary>
        /// Handles the deletion of an factor.
        /// </summary>
        /// <returns>True/False for if the factor was removed correctly.</returns>
        Task<bool> DeleteFactorAsync();

        /// <summary>
        /// Handles the activation of an factor
        /// </summary>
        /// <param name="userResponse">The response from the user as it relates to the factor (Ex. TOTP Code)</param>
        /// <returns>The ResultCode of the activation</returns>
        Task<(ResultCode, string)> ActivateFactorAsync(string userResponse);
    }
}
