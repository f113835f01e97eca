/*
 * Answers offline factor requests that a client sends over a named pipe as JSON, deserializing
 * each into an offline factor management contract and dispatching it by its runtime type to
 * create, activate, delete or list the caller's offline factors, or to read the caller's policy
 * counter. ListenerBase is given the pipe name, caller signature validation and the caller's
 * account through overrides. The account comes from the calling process's token rather than from
 * the request, and factor handlers and stored factors are looked up by that account's Upn. A
 * non-critical failure inside a handler is returned as an Exception result instead of escaping.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Threading.Tasks;
using Okta.DeviceAccess.Core;
using Okta.DeviceAccess.Core.DataContracts;
using Okta.DeviceAccess.Core.DataContracts.OfflineFactorManagementContracts;
using Okta.DeviceAccess.Core.DPAPIHelper;
using Okta.DeviceAccess.Core.Helpers;
using Okta.DeviceAccess.Core.Logging;
using Okta.DeviceAccess.Core.Telemetry;
using Okta.Devices.SDK;
using Okta.IdentityService.AssemblyValidator;
using Okta.IdentityService.FactorManagementHandler;
using Okta.IdentityService.Helpers;
using Okta.IdentityService.Injector;
using Okta.IdentityService.MfaUserChallenge;
using Okta.IdentityService.Policies;

namespace Okta.IdentityService.InterprocessCommunication
{
    /// <summary>
    /// Handles a user's offline factor requests on the management pipe: create, activate, delete
    /// and list the user's factors, and read the user's policy. Every request acts for the account
    /// that runs the calling process.
    /// </summary>
    internal class OfflineFactorManagementListener : ListenerBase, IOfflineFactorManagementListener
    {
        private readonly IOktaDeviceAccessFileLogger logger;
        private readonly IAnalyticsManager analyticsManager;
        private readonly IAssemblyVerifier assemblyVerifier;
        private readonly IProcessHelper processHelper;
        private readonly IMachineState machineState;
        private readonly IFactorManagementHandlerFactory factorManagementHandlerFactory;
        private readonly IStorageManager storageManager;
        /// <summary>
        /// GetPolicyConfiguration resolves its IOktaDeviceAccessUserPolicies from this container on
        /// every call instead of keeping one in a field.
        /// </summary>
        private readonly IOktaDeviceAccessDependencyContainer oktaDeviceAccessDependencyContainer;

        public OfflineFactorManagementListener(
            IOktaDeviceAccessFileLogger logger,
            IDpapiHelper dpApiHelper,
            IAnalyticsManager analyticsManager,
            IAssemblyVerifier assemblyVerifier,
            IProcessHelper processHelper,
            IMachineState machineState,
            IFactorManagementHandlerFactory factorManagementHandlerFactory,
            IStorageManager storageManager,
            IOktaDeviceAccessDependencyContainer oktaDeviceAccessDependencyContainer)
            : base(logger, dpApiHelper, analyticsManager)
        {
            this.logger = logger;
            this.analyticsManager = analyticsManager;
            this.assemblyVerifier = assemblyVerifier;
            this.processHelper = processHelper;
            this.machineState = machineState;
            this.factorManagementHandlerFactory = factorManagementHandlerFactory;
            this.storageManager = storageManager;
            this.oktaDeviceAccessDependencyContainer = oktaDeviceAccessDependencyContainer;
        }

        /// <summary>
        /// Overriding this selects the pipe that ListenerBase serves for this listener.
        /// </summary>
        protected override string PipeName => Constants.OktaDeviceAccessOfflineFactorManagementNamePipe;

        protected override void ValidateClient(string callerAssemblyFilePath)
        {
            // Only a caller signed with the expected code signing certificate may manage factors.
            this.assemblyVerifier.VerifyAssemblySignature(callerAssemblyFilePath);
        }

        /// <summary>
        /// The account that runs the calling process, read from its token, e.g. "CORP\john".
        /// </summary>
        protected override UserAccountName GetUserName(Process clientProcess)
        {
            // GetProcessCreds's result goes straight into the SecurityIdentifier constructor, so
            // it must be in a SID form that constructor accepts; Translate throws when the SID
            // cannot be mapped to an account.
            var userSid = new SecurityIdentifier(this.processHelper.GetProcessCreds(clientProcess));
            var accountName = userSid.Translate(typeof(NTAccount)).Value;
            // Offline factors are keyed by the Upn that UserAccountName derives here with
            // machineState.
            return new UserAccountName(this.machineState, accountName);
        }

        protected override async Task<BaseResultDataContract> ProcessMessageAsync(byte[] data, UserAccountName userAccountName)
        {
            CommonExtensions.AssertNotNull(data, nameof(data));
            using (var ms = new MemoryStream(data))
            {
                // The JSON is read as the base contract type, so the concrete request type can
                // come only from the serializer's type hint; if a plain base instance comes back,
                // no case in HandleMessageAsync matches and it throws.
                var serializer = new DataContractJsonSerializer(typeof(BaseOfflineFactorManagementDataContract));
                var message = (BaseOfflineFactorManagementDataContract)serializer.ReadObject(ms);
                return await this.HandleMessageAsync(message, userAccountName);
            }
        }

        /// <summary>
        /// A failure inside a handler is answered with ResultCode.Exception and its message; a
        /// request of an unknown type is refused with an exception, as the logon listener does.
        /// </summary>
        internal async Task<BaseResultDataContract> HandleMessageAsync(BaseOfflineFactorManagementDataContract message, UserAccountName userAccountName)
        {
            CommonExtensions.AssertNotNull(message, nameof(message));
            // Only the concrete type name is logged, not the request's fields.
            this.logger.WriteInfo($"Offline factor management request {message.GetType().Name}");

            try
            {
                // Matching goes by runtime type; a message that matches none of the cases falls
                // out of the try without returning.
                switch (message)
                {
                    case CreateOfflineFactorRequest create:
                        return await this.CreateFactorAsync(create, userAccountName);
                    case ActivateOfflineFactorRequest activate:
                        return await this.ActivateFactorAsync(activate, userAccountName);
                    case DeleteOfflineFactorRequest delete:
                        return await this.DeleteFactorAsync(delete, userAccountName);
                    case GetAllOfflineFactorsRequest _:
                        return await this.GetAllFactorsAsync(userAccountName);
                    case GetPolicyConfigurationRequest _:
                        return this.GetPolicyConfiguration(userAccountName);
                }
            }
            catch (Exception ex) when (!ex.IsCritical(this.logger))
            {
                this.analyticsManager.TrackErrorWithLogging(ex, $"Error handling the offline factor request {message.GetType().Name}", true, 1, true);
                // Every failed request gets this base result type rather than its own response
                // type, so a client reads ResultCode and ErrorMessage from the base contract.
                return new BaseOfflineFactorManagementResultDataContract
                {
                    ResultCode = ResultCode.Exception,
                    ErrorMessage = ex.Message
                };
            }

            // Reached only for an unmatched message type; being outside the try, this exception is
            // not turned into an Exception result.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// The new factor goes back with its secret, for the user's authenticator app.
        /// </summary>
        private async Task<CreateOfflineFactorResponse> CreateFactorAsync(CreateOfflineFactorRequest request, UserAccountName userAccountName)
        {
            // The factory returns null for a factor type it has no handler for, which is answered
            // as InvalidRequest rather than an exception.
            var handler = this.factorManagementHandlerFactory.CreateFactorManagementHandler(userAccountName.Upn, request.FactorType);
            if (handler == null)
            {
                return new CreateOfflineFactorResponse { ResultCode = ResultCode.InvalidRequest, ErrorMessage = $"Unsupported factor type {request.FactorType}." };
            }

            // The handler reports its outcome as a tuple; on failure the factor can be null, so
            // OfflineFactor is left null and the result code and message carry the reason.
            var (factor, resultCode, errorMessage) = await handler.CreateFactorAsync(request.DisplayName);
            return new CreateOfflineFactorResponse
            {
                OfflineFactor = factor?.ToOfflineMfaFactor(includeSecret: true),
                ResultCode = resultCode,
                ErrorMessage = errorMessage
            };
        }

        private async Task<ActivateOfflineFactorResponse> ActivateFactorAsync(ActivateOfflineFactorRequest request, UserAccountName userAccountName)
        {
            // Here the factory is given the factor's Name, and a null handler is answered as
            // ResourceNotFound.
            var handler = await this.factorManagementHandlerFactory.CreateFactorManagementHandler(userAccountName.Upn, request.Name);
            if (handler == null)
            {
                return new ActivateOfflineFactorResponse { ResultCode = ResultCode.ResourceNotFound, ErrorMessage = "Offline factor not found." };
            }

            // The user's response goes to the handler unchanged, and the handler's result code and
            // message are passed back as they are.
            var (resultCode, errorMessage) = await handler.ActivateFactorAsync(request.UserResponse);
            return new ActivateOfflineFactorResponse { ResultCode = resultCode, ErrorMessage = errorMessage };
        }

        private async Task<DeleteOfflineFactorResponse> DeleteFactorAsync(DeleteOfflineFactorRequest request, UserAccountName userAccountName)
        {
            // As in activation, a null handler is answered as ResourceNotFound without trying the
            // delete.
            var handler = await this.factorManagementHandlerFactory.CreateFactorManagementHandler(userAccountName.Upn, request.Name);
            if (handler == null)
            {
                return new DeleteOfflineFactorResponse { ResultCode = ResultCode.ResourceNotFound, ErrorMessage = "Offline factor not found." };
            }

            // The handler's bool becomes Success or Failed; a false result carries a fixed
            // message, not one from the handler.
            return await handler.DeleteFactorAsync()
                ? new DeleteOfflineFactorResponse { ResultCode = ResultCode.Success }
                : new DeleteOfflineFactorResponse { ResultCode = ResultCode.Failed, ErrorMessage = "Failed to delete the offline factor." };
        }

        /// <summary>
        /// The user's factors, without their secrets.
        /// </summary>
        private async Task<GetAllOfflineFactorsResponse> GetAllFactorsAsync(UserAccountName userAccountName)
        {
            var factors = (await this.storageManager.GetAllAsync<UserEnrolledFactor>())
                .Where(x => x.UserName.Equals(userAccountName.Upn, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.ToOfflineMfaFactor(includeSecret: false))
                .ToList();
            // Secrets are left out of the listed factors because includeSecret is false above.
            return new GetAllOfflineFactorsResponse { OffineMfaFactors = factors, ResultCode = ResultCode.Success };
        }

        private GetPolicyConfigurationResponse GetPolicyConfiguration(UserAccountName userAccountName)
        {
            var userPolicies = this.oktaDeviceAccessDependencyContainer.GetInstance<IOktaDeviceAccessUserPolicies>();
            // InitUserPolicies has to run before the counter is read, because it ties the resolved
            // instance to this caller's account.
            userPolicies.InitUserPolicies(userAccountName);
            return new GetPolicyConfigurationResponse
            {
                LoginsRemainingWithoutEnrolledFactors = userPolicies.LoginsRemainingWithoutEnrolledFactorsCounter,
                ResultCode = ResultCode.Success
            };
        }
    }
}
