/*
 * Receives logon requests as bytes from the named pipe set up by ListenerBase, reads them as JSON,
 * and sends each to a handler chosen by the message's runtime type. Handlers call the desktop
 * logon provider and copy what it returns into a reply. Each reply is built with defaults first,
 * so a non-critical exception becomes a reply carrying the exception message and
 * ResultCode.Exception instead of being thrown. The calling assembly's path is checked by the
 * assembly verifier through ValidateClient.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using Okta.DeviceAccess.Core.DataContracts;
using Okta.DeviceAccess.Core.DPAPIHelper;
using Okta.DeviceAccess.Core.Exceptions;
using Okta.DeviceAccess.Core.Helpers;
using Okta.DeviceAccess.Core.Logging;
using Okta.DeviceAccess.Core.Telemetry;
using Okta.IdentityService.AssemblyValidator;
using Okta.IdentityService.Bridge;
using Okta.IdentityService.DataContracts;
using Okta.IdentityService.Helpers;
using Okta.IdentityService.LogonProvider;

namespace Okta.IdentityService.InterprocessCommunication
{

    /// <summary>
    /// Fills in the ListenerBase hooks: the pipe name, turning bytes into a reply, and the client
    /// check.
    /// </summary>
    internal class LogonListener : ListenerBase, IOktaDeviceAccessLogonListener
    {
        private readonly IOktaDeviceAccessFileLogger logger;
        private readonly IDesktopLogonProvider desktopLogonProvider;
        private readonly IAssemblyVerifier assemblyVerifier;
        private readonly IAnalyticsManager analyticsManager;

        /// <summary>
        /// The logger, DPAPI helper and analytics manager also go to the base class; the DPAPI
        /// helper is not kept as a field here.
        /// </summary>
        public LogonListener(
            IOktaDeviceAccessFileLogger logger,
            IDesktopLogonProvider desktopLogonProvider,
            IDpapiHelper dpApiHelper,
            IAssemblyVerifier assemblyVerifier,
            IAnalyticsManager analyticsManager)
            : base(logger, dpApiHelper, analyticsManager)
        {
            this.logger = logger;
            this.desktopLogonProvider = desktopLogonProvider;
            this.analyticsManager = analyticsManager;
            this.assemblyVerifier = assemblyVerifier;
        }

        /// <summary>
        /// A client must connect with exactly this pipe name to reach this listener.
        /// </summary>
        protected override string PipeName => "OktaDeviceAccessPipe";

        /// <summary>
        /// The bytes are read as an IdentityServiceDataContract; the type of the object actually
        /// returned decides which handler runs. Null bytes are rejected before any parsing.
        /// </summary>
        protected override async Task<BaseResultDataContract> ProcessMessageAsync(byte[] bytes, UserAccountName userAccountName)
        {
            CommonExtensions.AssertNotNull(bytes, nameof(bytes));
            using (var ms = new MemoryStream(bytes))
            {
                var serializer = new DataContractJsonSerializer(typeof(IdentityServiceDataContract));
                var message = (IdentityServiceDataContract)serializer.ReadObject(ms);
                return await this.ProcessMessageAsync(message, userAccountName);
            }
        }

        /// <summary>
        /// Rejects a null message, then awaits the dispatcher.
        /// </summary>
        private async Task<BaseResultDataContract> ProcessMessageAsync(BaseDataContract message, UserAccountName userAccountName)
        {
            CommonExtensions.AssertNotNull(message, nameof(message));

            return await this.HandleMessageAsync(message);
        }

        /// <summary>
        /// Passes the connecting client's assembly path to the verifier; this listener adds no
        /// check of its own.
        /// </summary>
        protected override void ValidateClient(string callerAssemblyFilePath)
        {
            assemblyVerifier.VerifyAssemblyLocation(callerAssemblyFilePath);
        }

        /// <summary>
        /// Each case matches a concrete contract type. Any other type throws
        /// InvalidOperationException, which this method does not catch.
        /// </summary>
        private async Task<BaseResultDataContract> HandleMessageAsync<T>(T message) where T : BaseDataContract
        {
            switch (message)
            {
                case StartLogonDataContract startLogon:
                    return await StartLogonMessageHandler(startLogon);
                case CompleteLogonDataContract completeLogon:
                    return CompleteLogonMessageHandler(completeLogon);
                case ValidateUserResponseDataContract validateResponse:
                    return await ValidateUserResponseMessageHandlerAsync(validateResponse);
                case InitChallengeDataContract initChallenge:
                    return await InitChallengeMessageHandlerAsync(initChallenge);
                case ReportLogonIssueRequest reportLogonIssue:
                    return ReportLogonIssueMessageHandler(reportLogonIssue);
                default:
                    throw new System.InvalidOperationException();
            }
        }

        /// <summary>
        /// Sends the reported issue to analytics as a LogonSessionException. Reported is true only
        /// if TrackError returns without throwing. Non-critical failures are logged and give
        /// Reported = false.
        /// </summary>
        private ReportLogonIssueResponse ReportLogonIssueMessageHandler(ReportLogonIssueRequest reportLogonIssue)
        {
            logger.WriteInfo($"Reporting a logon issue for session {reportLogonIssue.SessionId}: {reportLogonIssue.Issue}");

            var success = false;
            try
            {
                // A null session id or issue text becomes an empty string.
                var ex = new LogonSessionException(reportLogonIssue.SessionId ?? string.Empty, reportLogonIssue.Issue ?? string.Empty);
                // The session id and message are attached as named properties of the tracked
                // error.
                analyticsManager.TrackError(ex, true, 2, true, ("SessionId", ex.SessionId), ("Message", ex.Message));
                success = true;
            }
            catch (System.Exception ex) when (!ex.IsCritical())
            {
                logger.WriteError("Error while attempting to report a logon issue", ex);
            }

            return new ReportLogonIssueResponse
            {
                SessionId = reportLogonIssue.SessionId,
                Reported = success
            };
        }

        /// <summary>
        /// The reply starts with empty ids and an empty challenge list, so a failed start still
        /// returns a complete object.
        /// </summary>
        internal async Task<StartLogonResultDataContract> StartLogonMessageHandler(StartLogonDataContract startLogon)
        {
            var result = new StartLogonResultDataContract
            {
                SessionId = "",
                DefaultChallengeId = "",
                MfaUserChallenges = new System.Collections.Generic.List<MfaUserChallengeDataContract>()
            };

            try
            {
                var (identityServiceLogonSessionId, challengeError) = await this.desktopLogonProvider.StartUserLogonAsync(startLogon.UserName, startLogon.GotPassword);
                // A null or empty session id from the provider means the logon did not start;
                // challengeError then becomes the reply's ErrorMessage and ResultCode keeps its
                // default.
                if (!string.IsNullOrEmpty(identityServiceLogonSessionId))
                {
                    foreach (var mfaChallenge in
                        this.desktopLogonProvider.GetUserMfaChallengesForSession(identityServiceLogonSessionId))
                    {
                        result.MfaUserChallenges.Add(MfaUserChallengeDataContract.DataContractFromObject(mfaChallenge));
                    }

                    // SessionId is set only after all challenges are copied, so if listing them
                    // throws, the reply still has an empty SessionId.
                    result.SessionId = identityServiceLogonSessionId;
                    result.DefaultChallengeId = this.desktopLogonProvider.GetDefaultMfaChallengeIdForSession(identityServiceLogonSessionId);
                }
                else
                {
                    result.ErrorMessage = challengeError;
                }
            }
            catch (System.Exception ex) when (!ex.IsCritical(logger))
            {
                analyticsManager.TrackErrorWithLogging(ex, "Error when initiating the logon session", true, 1, true);

                result.ErrorMessage = ex.Message;
                result.ResultCode = ResultCode.Exception;
            }

            return result;
        }

        /// <summary>
        /// Ack is true even when completing the session fails; the failure shows only in
        /// ErrorMessage and ResultCode.
        /// </summary>
        internal CompleteLogonResultDataContract CompleteLogonMessageHandler(CompleteLogonDataContract completeLogon)
        {
            var result = new CompleteLogonResultDataContract { Ack = true };

            try
            {
                desktopLogonProvider.CompleteLogonSession(completeLogon.SessionId, completeLogon.Result, completeLogon.IsCancelled);
            }
            catch (System.Exception ex) when (!ex.IsCritical(logger))
            {
                // The null-conditional reads keep the log text from throwing again. For example, a
                // null completeLogon throws NullReferenceException at the provider call, and the
                // log then shows an empty session id.
                analyticsManager.TrackErrorWithLogging(ex, $"Error completing logon for session {completeLogon?.SessionId} (cancelled={completeLogon?.IsCancelled})", true, 1, true);

                result.ErrorMessage = ex.Message;
                result.ResultCode = ResultCode.Exception;
            }

            return result;
        }

        /// <summary>
        /// Passes the user's answer for one challenge in one session to the provider and returns
        /// the provider's verdict.
        /// </summary>
        internal async Task<ValidateUserResponseResultDataContract> ValidateUserResponseMessageHandlerAsync(ValidateUserResponseDataContract validateResponse)
        {
            // Starts as Failure so an exception before the provider returns never
            // reports success.
            var result = new ValidateUserResponseResultDataContract
            {
                Result = ChallengeResponseValidationResult.Failure,
                MfaUserChallenges = new System.Collections.Generic.List<MfaUserChallengeDataContract>()
            };
            try
            {
                // The session id, challenge id and user response all come unchanged from the
                // request.
                var challengeResponseValidationResult = await this.desktopLogonProvider.ValidateUserResponseAsync(validateResponse.SessionId, validateResponse.ChallengeId, validateResponse.UserResponse);

                // The challenge list is refreshed only on SuccessNewChallenge, so the user can pick
                // another challenge in the same session.
                if (challengeResponseValidationResult == ChallengeResponseValidationResult.SuccessNewChallenge)
                {
                    foreach (var mfaChallenge in
                             this.desktopLogonProvider.GetUserMfaChallengesForSession(validateResponse.SessionId))
                    {
                        result.MfaUserChallenges.Add(MfaUserChallengeDataContract.DataContractFromObject(mfaChallenge));
                    }
                }

                // The verdict is stored only after any challenge list is built, so an exception
                // while building it leaves the reply as Failure.
                result.Result = challengeResponseValidationResult;
            }
            catch (System.Exception ex) when (!ex.IsCritical(logger))
            {
                analyticsManager.TrackErrorWithLogging(ex, $"Error when validating the logon response for session {validateResponse?.SessionId}", true, 1, true);

                result.ErrorMessage = ex.Message;
                result.ResultCode = ResultCode.Exception;
            }
            return result;
        }

        /// <summary>
        /// Asks the provider to start one challenge and returns its outcome and message.
        /// </summary>
        internal async Task<InitChallengeResponseDataContract> InitChallengeMessageHandlerAsync(InitChallengeDataContract initChallenge)
        {
            // Starts as Failure with an empty message, so a failed call still returns
            // a complete reply.
            var result = new InitChallengeResponseDataContract
            {
                Result = ChallengeResponseValidationResult.Failure,
                Message = string.Empty
            };
            try
            {
                var response =
                    await desktopLogonProvider.InitChallengeAsync(initChallenge.SessionId, initChallenge.ChallengeId);
                // Item1 is the outcome and Item2 is the text shown with it; an exception before
                // this point keeps Failure with an empty message.
                result.Result = response.Item1;
                result.Message = response.Item2;
            }
            catch (System.Exception ex) when (!ex.IsCritical(logger))
            {
                analyticsManager.TrackErrorWithLogging(ex, $"Error when initiating the challenge for session {initChallenge?.SessionId}", true, 1, true);

                result.ErrorMessage = ex.Message;
                result.ResultCode = ResultCode.Exception;
            }
            return result;
        }
    }
}
