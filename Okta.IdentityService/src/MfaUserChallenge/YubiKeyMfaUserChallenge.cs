/*
 * Runs an offline challenge whose code is read from an enrolled hardware key instead of being
 * typed by the user. InitChallengeAsync finds the key by the factor's serial number, starts a
 * background read of its code and keeps that task in a field. The caller then polls
 * ValidateResponseAsync, which returns Pending until the task finishes and then checks the code
 * the task produced against the factor's key. Each finished read clears the field, so the next
 * InitChallengeAsync starts a fresh read.
 */
using System;
using System.Threading.Tasks;
using Okta.DeviceAccess.Core.Exceptions;
using Okta.DeviceAccess.Core.Helpers;
using Okta.DeviceAccess.Core.Logging;
using Okta.IdentityService.Bridge;
using Okta.IdentityService.YubiKey;
using Yubico.YubiKey;

namespace Okta.IdentityService.MfaUserChallenge
{
    internal class YubiKeyMfaUserChallenge : MfaUserChallengeBaseImpl
    {
        /// <summary>
        /// Holds the read started by InitChallengeAsync; null means no read is in flight or the
        /// last one has been consumed.
        /// </summary>
        private Task<string> pendingValidationTask;

        private readonly IYubiKeyHelper yubiKeyHelper;
        public YubiKeyMfaUserChallenge(IOktaDeviceAccessFileLogger logger, IYubiKeyHelper yubiKeyHelper) : base(logger) =>
            this.yubiKeyHelper = yubiKeyHelper;

        public override string UserPrompt => "OFFLINE YUBIKEY";

        public override string UserPromptExplained => $"Use '{this.offlineFactor.DisplayName}' to sign in with Okta Device Access.\n\n1) Insert YubiKey\n\n2) Tap YubiKey";

        public override string ChallengeName => this.offlineFactor.DisplayName ?? "";

        public override UserResponseType UserResponseType => UserResponseType.External;

        public override MfaChallengeType ChallengeType => MfaChallengeType.Offline;

        public override async Task<(ChallengeResponseValidationResult, string)> InitChallengeAsync()
        {
            return await InitializeYubiKeyValidationTaskAsync();
        }
        public override async Task<ChallengeResponseValidationResult> ValidateResponseAsync(string response)
        {
            // The response argument is ignored, and without a prior InitChallengeAsync there is
            // nothing to check.
            if (pendingValidationTask == null)
            {
                logger.WriteWarning("Select yubikey factor not called.");
                return ChallengeResponseValidationResult.Failure;
            }
            try 
            {
                // Returns at once instead of waiting, so callers poll until the read finishes.
                if (!pendingValidationTask.IsCompleted)
                {
                    logger.WriteInfo($"Still waiting for yubikey Task={pendingValidationTask.Status} to finish.");
                    return ChallengeResponseValidationResult.Pending;
                }

                logger.WriteInfo($"Getting TOTP from yubikey Task={pendingValidationTask.Status}.");
                // The task is already complete here, so this does not block; if the task faulted,
                // its exception goes to the catch below.
                string Totp = await pendingValidationTask;
                // Set validation task to null, so the next iteration triggers a new task to read the yubikey.
                pendingValidationTask = null;
                if (String.IsNullOrEmpty(Totp))
                {
                    logger.WriteWarning($"Received Null Totp from the yubikey for factor={offlineFactor.ToString()}.");
                    return ChallengeResponseValidationResult.Failure;
                }
                logger.WriteInfo($"Validating Totp for userFactor={offlineFactor.ToString()}.");
                // The code read from the device is checked against the factor's Key the same way a
                // typed code would be.
                return this.ValidateResponse(Totp, offlineFactor.Key) ? ChallengeResponseValidationResult.Success : ChallengeResponseValidationResult.Failure;

            }
            catch (Exception e)
            {
                // The catch has no filter, so every exception, including one from the read task,
                // ends as Failure.
                logger.WriteError($"Exception {e.ToString()}");
                logger.WriteError($"InnerException: {e.InnerException?.ToString()}");
                return ChallengeResponseValidationResult.Failure;
            }

        }

        private async Task<(ChallengeResponseValidationResult, string errorMessage)> InitializeYubiKeyValidationTaskAsync()
        {
            // Discard the previously created pending task if any.
            await CancelChallengeAsync();

            if (pendingValidationTask != null)
            {
                // Polls the old task with no response. A finished task is consumed here and gives
                // Success or Failure, while one still running gives Pending.
                ChallengeResponseValidationResult result = await ValidateResponseAsync(null);
                // This can happen if the previous validation task was still running when this new authn request came in.
                // Don't start a new one.
                if (result == ChallengeResponseValidationResult.Pending)
                {
                    logger.WriteInfo($"Yubikey Task already running.");
                    // The running read is reused and the start is reported as successful, so a
                    // second read is not started alongside it.
                    return (ChallengeResponseValidationResult.Success, String.Empty);
                }
                pendingValidationTask = null;
                // Default behaviour is to start a new task to read the Yubikey
                logger.WriteInfo($"Previous Yubikey Task either Timed out or the response was provided but cannot be accepted: {result}.");
            }

            logger.WriteInfo("Task to read YubiKey not found. Creating new task. UserName=" + this.UserName);

            // A null result means no key with the enrolled serial number was found, and this is
            // reported with a message for the user.
            IYubiKeyDevice yubiKeyDevice = this.yubiKeyHelper.GetYubiKeyBySerialNumber(this.offlineFactor.SerialNumber);
            if (yubiKeyDevice == null)
            {
                return (ChallengeResponseValidationResult.YubiKeyNotFound, "Insert enrolled YubiKey before starting.");
            }

            try
            {
                // The task is not awaited: it is stored so that ValidateResponseAsync can collect
                // its result later. The issuer name is "OKTA-" plus the factor Name, for example
                // "OKTA-f1".
                pendingValidationTask = yubiKeyHelper.GetTotpAsync(yubiKeyDevice, offlineFactor.GetIssuerNameForYubiKey(), offlineFactor.UserName);
                logger.WriteInfo($"New Task to query yubikey TOTP created={pendingValidationTask}");
                return (ChallengeResponseValidationResult.Success, String.Empty);

            }
            catch (YubiKeyPasswordProtectedException e)
            {
                // A password-protected key is reported as its own result, together with the
                // exception's message.
                return (ChallengeResponseValidationResult.YubiKeyPasswordProtected, e.Message);
            }
        }
    }   
}
