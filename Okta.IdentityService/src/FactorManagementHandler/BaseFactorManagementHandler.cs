/*
 * Manages a user's offline MFA factor record in local storage. Subclasses supply the factor type,
 * the starting status and the activation check. EnrolledFactor is the shared state every operation
 * acts on. A caller can set it to a loaded record, or CreateFactorAsync builds it through
 * InitializeNewFactor, which picks a name not yet used in storage. The record is then written
 * under that name. DeleteFactorAsync removes the record by the same name, so EnrolledFactor must
 * be set before it is called.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Okta.DeviceAccess.Core;
using Okta.DeviceAccess.Core.DataContracts;
using Okta.DeviceAccess.Core.Types;
using Okta.Devices.SDK;
using Okta.Devices.SDK.Extensions;
using Okta.IdentityService.FactorManagementHandler;
using Okta.IdentityService.MfaUserChallenge;
using OtpNet;

namespace Okta.IdentityService.FactorManagementHandler
{
    internal abstract class BaseFactorManagementHandler : IFactorManagementHandler
    {
        private readonly IStorageManager storageManager;
        private readonly ILogger logger;

        public abstract OfflineFactorType FactorType { get; }

        internal BaseFactorManagementHandler(
            ILogger logger,
            IStorageManager storageManager,
            string userName)
        {
            this.logger = logger;
            this.storageManager = storageManager;
            UserName = userName;
        }

        internal string UserName
        {
            get;
            private set;
        }

        /// <summary>
        /// Stays null until the caller assigns a loaded factor or InitializeNewFactor creates one.
        /// </summary>
        public UserEnrolledFactor EnrolledFactor { get; set; }

        /// <summary>
        /// If EnrolledFactor is already set, no new factor is built, and the put rewrites the
        /// record under its existing name. The factor is returned even when the save fails, and the
        /// message is null only on success.
        /// </summary>
        public virtual async Task<(UserEnrolledFactor, ResultCode, string)> CreateFactorAsync(string displayName)
        {
            logger.WriteInfoEx($"Creating new factor of type={FactorType}, Username=Hidden DisplayName={displayName}.");

            // Initialize the OfflineFactor.
            await InitializeNewFactor(displayName);

            // Store it locally.
            var success = await storageManager.PutDataAsync(EnrolledFactor.Name, EnrolledFactor);
            logger.WriteInfoEx($"factor creation was successful={success} of type={FactorType}, Username=Hidden DisplayName={displayName}.");
            return (
                EnrolledFactor,
                success
                    ? ResultCode.Success
                    : ResultCode.FailedToSaveFactor,
                success ? null : "Failed to save factor to storage.");
        }

        public virtual async Task<bool> DeleteFactorAsync()
        {
            logger.WriteInfoEx($"Deleting OfflineFactor={EnrolledFactor.ToString()}. Offlinefactor=" + (EnrolledFactor == null ? "Null" : EnrolledFactor.ToString()));
            var success = await storageManager.RemoveDataAsync<UserEnrolledFactor>(EnrolledFactor.Name);
            logger.WriteInfoEx($"Deleting OfflineFactor={EnrolledFactor.ToString()} was successful={success}.");

            return success;
        }

        /// <summary>
        /// Does nothing when EnrolledFactor is already set, so a factor chosen earlier keeps its
        /// name and contents.
        /// </summary>
        protected async Task InitializeNewFactor(string displayName)
        {
            if (EnrolledFactor == null)
            {
                string offlineFactorName = await GetUniqueNameForTheFactorAsync();
                EnrolledFactor = await UserEnrolledFactor.CreateNewFactor(
                    offlineFactorName,
                    UserName,
                    FactorType,
                    displayName);
                // The status comes from the subclass and is applied after creation, so the same
                // creation path serves factors that need activation and factors that do not.
                EnrolledFactor.Status = InitialFactorStatus;
            }
        }

        private async Task<string> GetUniqueNameForTheFactorAsync()
        {
            string retVal = null;

            // Retries until storage reports no record under the drawn name, so a new factor never
            // overwrites another factor's record.
            do
            {
                // Six random bytes encode to exactly eight Base64 characters with no padding,
                // since 6 is a multiple of 3, giving 2^48 possible names.
                retVal = Convert.ToBase64String(KeyGeneration.GenerateRandomKey(6));
            } while (await storageManager.HasDataAsync<UserEnrolledFactor>(retVal));

            return retVal;
        }

        protected abstract OfflineFactorStatus InitialFactorStatus { get; }
        public abstract Task<(ResultCode, string)> ActivateFactorAsync(string userResponse);
    }
}
