/*
 * Builds the handler for an offline factor type and supplies the type-specific helper from the
 * dependency container. The async overload loads a stored factor by name and checks that it
 * belongs to the requesting user. It then builds the matching handler and attaches the loaded
 * record as EnrolledFactor, so later delete or activate calls act on that record. Null is returned
 * when the factor is missing or owned by another user. The type overload also returns null when
 * the type is neither TOTP nor YubiKey.
 */
using System;
using System.Threading.Tasks;
using Okta.DeviceAccess.Core.Types;
using Okta.Devices.SDK;
using Okta.Devices.SDK.Extensions;
using Okta.IdentityService.Injector;
using Okta.IdentityService.MfaUserChallenge;
using Okta.IdentityService.YubiKey;

namespace Okta.IdentityService.FactorManagementHandler
{
    internal class FactorManagementHandlerFactory : IFactorManagementHandlerFactory
    {
        private readonly IStorageManager storageManager;
        private readonly ILogger logger;
        private readonly IOktaDeviceAccessDependencyContainer oktaDeviceAccessDependencyContainer;

        public FactorManagementHandlerFactory(
            ILogger logger,
            IStorageManager storageManager,
            IOktaDeviceAccessDependencyContainer oktaDeviceAccessDependencyContainer)
        {
            this.storageManager = storageManager;
            this.logger = logger;
            this.oktaDeviceAccessDependencyContainer = oktaDeviceAccessDependencyContainer;
        }

        public async Task<IFactorManagementHandler> CreateFactorManagementHandler(string username, string factorName)
        {
            var offlineFactor = await storageManager.TryGetDataAsync<UserEnrolledFactor>(factorName);

            if (offlineFactor == null)
            {
                logger.WriteWarningEx($"Offline factor {factorName} not found.");
                return null;
            }

            // The owner check ignores case, so a stored name "USER" matches a request for "user".
            if (!offlineFactor.UserName.Equals(username, StringComparison.OrdinalIgnoreCase))
            {
                logger.WriteWarningEx($"Offline factor {offlineFactor.ToString()} is not registered to user Hidden.");
                return null;
            }

            var factorManagementHandler = CreateFactorManagementHandler(username, offlineFactor.Type);
            // Assigning the loaded record means the handler's InitializeNewFactor will not create
            // a fresh factor.
            factorManagementHandler.EnrolledFactor = offlineFactor;
            return factorManagementHandler;
        }

        /// <summary>
        /// Returns a handler with no EnrolledFactor, as used for a new enrolment, where
        /// CreateFactorAsync generates the record.
        /// </summary>
        public IFactorManagementHandler CreateFactorManagementHandler(string userName, OfflineFactorType factorType)
        {
            switch (factorType)
            {
                case OfflineFactorType.Totp:
                    // Each call builds a new handler and asks the container for the challenge
                    // instance.
                    return new TotpFactorManagementHandler(logger, storageManager, oktaDeviceAccessDependencyContainer.GetInstance<ITotpMfaUserChallenge>(), userName);

                case OfflineFactorType.YubiKey:
                    return new YubiKeyFactorManagementHandler(logger, storageManager, oktaDeviceAccessDependencyContainer.GetInstance<IYubiKeyHelper>(), userName);

                default:
                    return null;
            }
        }
    }
}
