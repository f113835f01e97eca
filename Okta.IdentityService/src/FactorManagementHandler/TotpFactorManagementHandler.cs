/*
 * Handles TOTP offline factors. New factors are stored as Pending, and activation checks the
 * user's code through the TOTP challenge before rewriting the stored record as Active.
 */
using System.Threading.Tasks;
using Okta.DeviceAccess.Core;
using Okta.DeviceAccess.Core.DataContracts;
using Okta.DeviceAccess.Core.Types;
using Okta.Devices.SDK;
using Okta.Devices.SDK.Extensions;
using Okta.IdentityService.MfaUserChallenge;
using Okta.IdentityService.FactorManagementHandler;

namespace Okta.IdentityService.FactorManagementHandler
{
    /// <summary>
    /// TOTP factors begin as Pending and become Active only after the user proves a code from
    /// the shared secret.
    /// </summary>
    internal class TotpFactorManagementHandler : BaseFactorManagementHandler
    {
        /// <summary>
        /// Private copies are kept because the base class fields are not visible here.
        /// </summary>
        private readonly ILogger logger;
        private readonly IStorageManager storageManager;
        private readonly ITotpMfaUserChallenge totpMfaUserChallenge;

        internal TotpFactorManagementHandler(
            ILogger logger,
            IStorageManager storageManager,
            ITotpMfaUserChallenge totpMfaUserChallenge,
            string userName) : base(logger, storageManager, userName)
        {
            this.logger = logger;
            this.storageManager = storageManager;
            this.totpMfaUserChallenge = totpMfaUserChallenge;
        }

        public override OfflineFactorType FactorType { get; } = OfflineFactorType.Totp;

        /// <summary>
        /// Used by the base InitializeNewFactor, so a freshly created TOTP record is saved as
        /// Pending.
        /// </summary>
        protected override OfflineFactorStatus InitialFactorStatus => OfflineFactorStatus.Pending;

        /// <summary>
        /// Only a Success result activates the factor; any other result leaves storage untouched and
        /// reports enrolment failure.
        /// </summary>
        public override async Task<(ResultCode, string)> ActivateFactorAsync(string userResponse)
        {
            // The challenge is initialized with this handler's user and factor before each
            // validation, so it checks the code against the factor being activated.
            totpMfaUserChallenge.Initialize(UserName, EnrolledFactor);
            var validationResult = await totpMfaUserChallenge.ValidateResponseAsync(userResponse);
            if (validationResult == Bridge.ChallengeResponseValidationResult.Success)
            {
                // The status changes in memory before the save, so the in-memory factor stays
                // Active even when the save returns false.
                EnrolledFactor.Status = OfflineFactorStatus.Active;

                // The put rewrites the record under its existing name rather than creating a new
                // one.
                var success = await storageManager.PutDataAsync(EnrolledFactor.Name, EnrolledFactor);
                return success ?
                    (ResultCode.Success, null) :
                    (ResultCode.FailedToSaveFactor, $"Failed to activate offline factor {EnrolledFactor.Name} FactorToSave={EnrolledFactor.ToString()}.");
            }

            logger.WriteWarningEx($"Failed to validate offline factor {EnrolledFactor.ToString()} Result={validationResult}");
            // The validation result is included in both the log entry and the returned message.
            return (ResultCode.FactorVerificationFailed, $"Failed to validate offline factor {EnrolledFactor.ToString()} Result={validationResult}.");
        }
    }
}
