/*
 * Enrols an offline factor on a physical YubiKey. Exactly one key must be attached. The handler
 * reuses the user's active factor record for that key's serial, or creates a new one, writes the
 * credential onto the key, and then stores the record through the base class. If storage fails,
 * the key credential is removed again. Deletion removes the stored record first and clears the key
 * credential only when that succeeded. Factors start Active, so activation only reports the
 * current status.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Okta.DeviceAccess.Core;
using Okta.DeviceAccess.Core.DataContracts;
using Okta.DeviceAccess.Core.Exceptions;
using Okta.DeviceAccess.Core.Types;
using Okta.Devices.SDK;
using Okta.Devices.SDK.Extensions;
using Okta.IdentityService.MfaUserChallenge;
using Okta.IdentityService.YubiKey;
using Yubico.YubiKey;
using Okta.IdentityService.FactorManagementHandler;

namespace Okta.IdentityService.FactorManagementHandler
{
    internal class YubiKeyFactorManagementHandler : BaseFactorManagementHandler
    {
        /// <summary>
        /// Private copies are kept because the base class fields are not visible here.
        /// </summary>
        private readonly ILogger logger;
        private readonly IYubiKeyHelper yubiKeyHelper;
        private readonly IStorageManager storageManager;

        internal YubiKeyFactorManagementHandler(
            ILogger logger,
            IStorageManager storageManager,
            IYubiKeyHelper yubiKeyHelper,
            string userName) : base(logger, storageManager, userName)
        {
            this.logger = logger;
            this.yubiKeyHelper = yubiKeyHelper;
            this.storageManager = storageManager;
        }

        public override OfflineFactorType FactorType { get; } = OfflineFactorType.YubiKey;

        public override async Task<bool> DeleteFactorAsync()
        {
            // Storage is removed first, so if that fails the credential on the key is left in
            // place and false is returned.
            if (!await base.DeleteFactorAsync())
            {
                logger.WriteWarningEx($"Failed to Delete offlineFactor={EnrolledFactor.Name}. OfflineFactoeToDelete=" + EnrolledFactor.ToString());
                return false;
            }

            logger.WriteInfoEx($"Cleaning YubiKey for offlineFactor={EnrolledFactor.Name}.");
            // The credential is identified by serial number, the issuer name derived from the
            // factor, and the user name, which is the same triple used when saving.
            yubiKeyHelper.DeleteYubiKeyCredential(EnrolledFactor.SerialNumber, EnrolledFactor.GetIssuerNameForYubiKey(), UserName);
            logger.WriteInfoEx($"Done cleaning YubiKey for offlineFactor={EnrolledFactor.ToString()}.");

            return true;
        }

        public override async Task<(UserEnrolledFactor, ResultCode, string)> CreateFactorAsync(string displayName)
        {
            var connectedYubiKeys = yubiKeyHelper.GetAllYubiKeys();
            // Two attached keys give MoreThanOneYubiKeyFound and none give
            // NoYubiKeyFoundForEnrollment, each with a null factor and nothing written.
            if (connectedYubiKeys.Count() > 1)
            {
                logger.WriteWarningEx($"More than 1 (${connectedYubiKeys.Count()}) yubikeys attached.");
                return (null, ResultCode.MoreThanOneYubiKeyFound, "Insert only 1 yubikey for enrollment.");
            }
            else if (!connectedYubiKeys.Any())
            {
                logger.WriteWarningEx("No yubikeys attached.");
                return (null, ResultCode.NoYubiKeyFoundForEnrollment, "Insert a yubikey to enroll.");
            }

            // Create Mfactor in yubikey.
            var yubiKeyBeingEnrolled = connectedYubiKeys.Single();
            logger.WriteInfoEx($"Getting unenrolled YubiKey to create new offline factor for request={displayName} YubiKeyBeingUsed=Hidden");
            // This selects this user's active YubiKey factors for the same serial, so re-enrolling a
            // key reuses its factor instead of adding a duplicate.
            var activeFactors = (await storageManager.GetAllAsync<UserEnrolledFactor>())
                .Where(x => x.Status == OfflineFactorStatus.Active
                    && x.UserName.Equals(UserName, StringComparison.OrdinalIgnoreCase)
                    && x.Type == OfflineFactorType.YubiKey
                    && x.SerialNumber == yubiKeyBeingEnrolled.SerialNumber);
            // When a match exists, EnrolledFactor is set, so the base create skips
            // InitializeNewFactor and overwrites that record with the new display name. If several
            // records match, only the first is used.
            if (activeFactors.Count() > 0)
            {
                logger.WriteInfoEx($"Found {activeFactors.Count()} factors. First Factor being used:{activeFactors.First().ToString()} to update yubikey Hidden.");
                // We will end up overriding the yubikeycredentials using public API.
                EnrolledFactor = activeFactors.First();
                EnrolledFactor.DisplayName = displayName;
            }
            else
            {
                // The serial number is set after creation so the new record is tied to the key
                // being enrolled.
                await InitializeNewFactor(displayName);
                EnrolledFactor.SerialNumber = yubiKeyBeingEnrolled.SerialNumber;
            }

            logger.WriteInfoEx($"Saving credentials in yubikey serialNumber=Hidden for dislayName=" + displayName);
            try
            {
                // Writes the factor's Key onto the key, so a reused factor places its existing key
                // again under the same issuer and user.
                yubiKeyHelper.SaveYubiKeyCredential(
                    yubiKeyBeingEnrolled,
                    EnrolledFactor.GetIssuerNameForYubiKey(),
                    UserName,
                    EnrolledFactor.Key);
            }
            catch (YubiKeyPasswordProtectedException)
            {
                // Nothing has been stored yet at this point, so returning here leaves storage
                // unchanged.
                var errorMessage = "Could not save credential, YubiKey locked by password";
                logger.WriteErrorEx(errorMessage);
                return (null, ResultCode.YubiKeyPasswordProtected, errorMessage);
            }

            // Store it locally.
            logger.WriteInfoEx($"Saving offline credentials=" + EnrolledFactor.ToString() + " in storage. serialNumber=Hidden.");
            // The record is written under the name already held by EnrolledFactor.
            var response = await base.CreateFactorAsync(displayName);
            // Item2 is the ResultCode from the base create.
            if (response.Item2 != ResultCode.Success)
            {
                // Delete the credential in YubiKey if it can't save into storage.
                yubiKeyHelper.DeleteYubiKeyCredential(yubiKeyBeingEnrolled.SerialNumber, EnrolledFactor.GetIssuerNameForYubiKey(), UserName);
                return response;
            }

            logger.WriteInfoEx($"Successfully created YubiKey factor=" + EnrolledFactor.ToString() + ".");
            return response;
        }

        public override Task<(ResultCode, string)> ActivateFactorAsync(string userResponse)
        {
            // The user response is not used. AwaitingActivation is returned only when the attached
            // factor has a status other than Active.
            return Task.FromResult((EnrolledFactor.Status == OfflineFactorStatus.Active ? ResultCode.Success : ResultCode.AwaitingActivation, (string)null));
        }

        /// <summary>
        /// New YubiKey records are saved as Active, since enrolment already wrote the credential to
        /// the key.
        /// </summary>
        protected override OfflineFactorStatus InitialFactorStatus => OfflineFactorStatus.Active;
    }
}
