/*
 * Runs an IDX sign-in flow for one user name against the configured org, lists the authenticators
 * it offers as online factors, then starts and checks a challenge on the one the caller picks. The
 * calls must come in order: GetAllOnlineFactorsAsync creates the IdxClient and stores the first
 * AuthenticationResponse, SelectAuthenticatorAsync stores the chosen factor and sends its
 * challenge, and AuthenticateAsync checks the user's code or polls a push. All three share the
 * client, response and selected-factor fields, so an instance holds one flow at a time and each
 * successful listing call replaces it. Authenticators are told apart only by their name in upper
 * case, compared with four constants.
 */
using Okta.DeviceAccess.Core.Configuration;
using Okta.DeviceAccess.Core.Helpers;
using Okta.DeviceAccess.Core.Telemetry;
using Okta.Devices.SDK;
using Okta.Devices.SDK.Extensions;
using Okta.IdentityService.Bridge;
using Okta.Idx.Sdk;
using Okta.Idx.Sdk.Configuration;
using Okta.Sdk.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Okta.IdentityService.OnlineFactorManager
{
    class OnlineFactorManager : IOnlineFactorManager
    {
        private readonly ILogger logger;
        private readonly IAnalyticsManager analyticsManager;
        private readonly IOktaDeviceAccessConfiguration configuration;
        /// <summary>
        /// Stays null until a GetAllOnlineFactorsAsync call gets past the configuration check.
        /// SelectAuthenticatorAsync and AuthenticateAsync test it to detect that no flow has been
        /// started.
        /// </summary>
        private IdxClient idxClient;
        /// <summary>
        /// Set only by the first AuthenticateAsync call. Its IdxContext is passed to every later
        /// select, challenge, verify and poll call, while the responses those calls return are
        /// never stored back here.
        /// </summary>
        private AuthenticationResponse authenticationResponse;
        /// <summary>
        /// Written by SelectAuthenticatorAsync before its switch, so an unsupported factor is still
        /// stored. AuthenticateAsync branches on it and then reaches its own default throw.
        /// </summary>
        private IOnlineFactor selectedOnlineFactor;

        /// <summary>
        /// Set to the caller's user name once the configuration check passes; within this class it
        /// is only written, never read.
        /// </summary>
        protected string UserName { get; set; }
        /// <summary>
        /// Compared with authenticator names after ToUpper, so these values must stay in upper
        /// case; for example the name "Okta Verify" becomes "OKTA VERIFY" and matches.
        /// </summary>
        private const string GOOGLE_AUTHENTICATOR = "GOOGLE AUTHENTICATOR";
        private const string OKTA_VERIFY_AUTHENTICATOR = "OKTA VERIFY";
        private const string PHONE_AUTHENTICATOR = "PHONE";
        private const string EMAIL_AUTHENTICATOR = "EMAIL";

        public OnlineFactorManager(ILogger logger, IOktaDeviceAccessConfiguration oktaDeviceAccessConfiguration, IAnalyticsManager analyticsManager)
        {
            this.logger = logger;
            this.configuration = oktaDeviceAccessConfiguration;
            this.analyticsManager = analyticsManager;
        }


        public async Task<IEnumerable<IOnlineFactor>> GetAllOnlineFactorsAsync(string userName)
        {
            // Throws on a null or empty name before the configuration or any shared field is
            // touched.
            userName.AssertNotNullOrEmpty(nameof(userName));

            // All three settings are needed; a blank or whitespace-only value counts as missing.
            // The empty list returned means no factors rather than an error, and the shared fields
            // keep whatever an earlier call left in them.
            if (string.IsNullOrWhiteSpace(configuration.OrgUrl) || string.IsNullOrWhiteSpace(configuration.ClientId) || string.IsNullOrWhiteSpace(configuration.ClientSecret))
            {
                logger.WriteInfoEx($"Online factor not configured. OrgUrl={configuration.OrgUrl} ClientId={configuration.ClientId}.");
                return new List<IOnlineFactor>();
            }

            UserName = userName;
            // Builds a fresh configuration from the current settings, so changes in configuration
            // take effect on the next listing call.
            var idxConfiguration = GetIdxConfiguration();
            idxConfiguration.Scopes = new List<string> { "openid" };

            // Replaces any client from an earlier flow; the scopes are "openid" alone here and
            // again after the next reassignment.
            idxClient = new IdxClient(idxConfiguration);
            logger.WriteInfoEx($"userName=Hidden  copes={string.Join(";", idxClient.Configuration.Scopes)}");

            idxClient.Configuration.Scopes = new List<string> { "openid" };
            logger.WriteInfoEx($"userName=Hidden Scopes={string.Join(";", idxClient.Configuration.Scopes)}");
            AuthenticationOptions authenticationOptions = new AuthenticationOptions() { Username = userName };
            List<IOnlineFactor> enrolledOnlineFactors = new List<IOnlineFactor>();

            try
            {
                // Starts the flow with the user name only. The returned response supplies both the
                // authenticator list and the IdxContext that every later call reuses.
                authenticationResponse = await idxClient.AuthenticateAsync(authenticationOptions);

            }
            catch (UnexpectedRemediationException ex)
            {
                // This exception is read as a user with no online factors, so it is logged at info
                // level and an empty list is returned.
                logger.WriteInfoEx($"User may not have Online factors enrolled {ex}");
                return enrolledOnlineFactors;
            }
            catch (Exception ex) when (!ex.IsCritical(logger))
            {
                analyticsManager.TrackErrorWithLogging(ex, $"Failed to get online factors for a user in {configuration.OrgUrl}.");
                return enrolledOnlineFactors;
            }

            foreach (var authenticator in authenticationResponse.Authenticators)
            {
                IList<IOnlineFactor> factors = ConvertToOnlineFactor(authenticator);
                // An authenticator name seen before, compared ignoring case, is skipped, so only
                // the first authenticator with a given name contributes factors. For Okta Verify
                // with both methods the list [totp(2), push(1)] is sorted to [push, totp].
                if (factors != null && factors.Count > 0 && !enrolledOnlineFactors.Any(x => string.Equals(x.Authenticator, authenticator.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // Get sequence from the model since they may be different for Push and Passcode
                    enrolledOnlineFactors.AddRange(factors.OrderBy(x => x.DisplaySequence));
                }
            }
            return enrolledOnlineFactors;
        }

        public async Task<IOnlineAuthenticationResult> SelectAuthenticatorAsync(IOnlineFactor onlineFactor)
        {
            // Throws on a null factor before the shared state is checked or changed.
            onlineFactor.AssertNotNull(nameof(onlineFactor));

            if (idxClient == null)
            {
                throw new ArgumentException("You need to call GetAllOnlineFactorsAsync before using AuthenticateAsync");
            }

            // Save selected factor
            selectedOnlineFactor = onlineFactor;

            switch (onlineFactor.Authenticator.ToUpper())
            {
                case GOOGLE_AUTHENTICATOR:
                    SelectAuthenticatorOptions googleAuthenticatorOptions = new SelectAuthenticatorOptions
                    {
                        AuthenticatorId = onlineFactor.AuthenticatorId,
                    };
                    // Sends the select request on the stored context; only
                    // AwaitingChallengeAuthenticatorVerification counts as ready for a code. The
                    // id token is null whenever the response has no token info.
                    AuthenticationResponse selectResponse = await idxClient.SelectChallengeAuthenticatorAsync(googleAuthenticatorOptions, authenticationResponse.IdxContext);
                    if (selectResponse.AuthenticationStatus != AuthenticationStatus.AwaitingChallengeAuthenticatorVerification)
                    {
                        return new OnlineAuthenticationResult(ChallengeResponseValidationResult.Failure, selectResponse.TokenInfo?.IdToken);
                    }

                    return new OnlineAuthenticationResult(ChallengeResponseValidationResult.Success, selectResponse.TokenInfo?.IdToken);
                // A result of Success here only means the push was sent or the code prompt
                // is ready. The user has not been verified yet.
                case OKTA_VERIFY_AUTHENTICATOR:
                    // A Method of "push", ignoring case, selects Push; every other value selects
                    // Totp.
                    SelectOktaVerifyAuthenticatorOptions selectOktaVerifyAuthenticatorOptions = new SelectOktaVerifyAuthenticatorOptions
                    {
                        AuthenticatorId = onlineFactor.AuthenticatorId,
                        AuthenticatorMethodType = onlineFactor.Method.Equals("push", StringComparison.OrdinalIgnoreCase) ? AuthenticatorMethodType.Push : AuthenticatorMethodType.Totp,
                    };
                    AuthenticationResponse selectResponseOktaVerify = await idxClient.SelectChallengeAuthenticatorAsync(selectOktaVerifyAuthenticatorOptions, authenticationResponse.IdxContext);
                    // Both the plain and the external awaiting statuses count as Success, since a
                    // push is answered outside this flow.
                    return new OnlineAuthenticationResult((selectResponseOktaVerify.AuthenticationStatus == AuthenticationStatus.AwaitingChallengeAuthenticatorVerification || selectResponseOktaVerify.AuthenticationStatus == AuthenticationStatus.AwaitingExternalChallengeAuthenticatorVerification) ? ChallengeResponseValidationResult.Success : ChallengeResponseValidationResult.Failure, selectResponseOktaVerify.TokenInfo?.IdToken);
                case PHONE_AUTHENTICATOR:
                    SelectPhoneAuthenticatorOptions selectPhoneAuthenticatorOptions = new SelectPhoneAuthenticatorOptions
                    {
                        AuthenticatorId = onlineFactor.AuthenticatorId,
                        EnrollmentId = onlineFactor.EnrollmentId,
                    };
                    // The phone path makes two calls: this select, whose response is discarded,
                    // then an SMS challenge whose status alone decides the result.
                    await idxClient.SelectChallengeAuthenticatorAsync(selectPhoneAuthenticatorOptions, authenticationResponse.IdxContext);
                    ChallengePhoneAuthenticatorOptions challengePhoneAuthenticatorOptionsSms = new ChallengePhoneAuthenticatorOptions
                    {
                        EnrollmentId = onlineFactor.EnrollmentId,
                        AuthenticatorId = onlineFactor.AuthenticatorId,
                        MethodType = AuthenticatorMethodType.Sms
                    };
                    AuthenticationResponse challengeResponseSms = await idxClient.ChallengeAuthenticatorAsync(challengePhoneAuthenticatorOptionsSms, authenticationResponse.IdxContext);

                    // If challenge is on awaiting user input, then we can verify the passcode.
                    if (challengeResponseSms.AuthenticationStatus == AuthenticationStatus.AwaitingChallengeAuthenticatorVerification)
                    {
                        return new OnlineAuthenticationResult(ChallengeResponseValidationResult.Success, challengeResponseSms.TokenInfo?.IdToken);
                    }

                    return new OnlineAuthenticationResult(ChallengeResponseValidationResult.Failure, challengeResponseSms.TokenInfo?.IdToken);

                case EMAIL_AUTHENTICATOR:
                    SelectAuthenticatorOptions selectAuthenticatorOptionsForEmail = new SelectAuthenticatorOptions
                    {
                        AuthenticatorId = onlineFactor.AuthenticatorId,
                    };
                    // The email path works like the Google Authenticator path: only
                    // AwaitingChallengeAuthenticatorVerification is Success.
                    AuthenticationResponse emailSelectResponse = await idxClient.SelectChallengeAuthenticatorAsync(selectAuthenticatorOptionsForEmail, authenticationResponse.IdxContext);
                    if (emailSelectResponse.AuthenticationStatus != AuthenticationStatus.AwaitingChallengeAuthenticatorVerification)
                    {
                        return new OnlineAuthenticationResult(ChallengeResponseValidationResult.Failure, emailSelectResponse.TokenInfo?.IdToken);
                    }

                    return new OnlineAuthenticationResult(ChallengeResponseValidationResult.Success, emailSelectResponse.TokenInfo?.IdToken);

                default:
                    // Any other authenticator name throws; selectedOnlineFactor already holds the
                    // rejected factor.
                    throw new ArgumentException("InvalidChallengeNotSupported");
            }
        }


        /// <summary>
        /// Checks the answer for the factor stored by SelectAuthenticatorAsync. userResponse is the
        /// code for TOTP, SMS and email; it is ignored for push and for an empty email answer,
        /// which both can return Pending so the caller calls again.
        /// </summary>
        public async Task<IOnlineAuthenticationResult> AuthenticateAsync(string userResponse)
        {
            #region Input Validation

            // The client check runs first, so a call before any listing reports that case rather
            // than the missing factor.
            if (idxClient == null)
            {
                logger.WriteWarningEx("Received AuthenticateAsync call before selecting factor.");
                throw new ArgumentException("Received AuthenticateAsync call before selecting factor.");
            }

            if (selectedOnlineFactor == null)
            {
                logger.WriteWarningEx("No factor selected.");
                throw new ArgumentException("No factor selected.");
            }

            #endregion

            IOnlineAuthenticationResult onlineAuthenticationResult;

            switch (selectedOnlineFactor.Authenticator.ToUpper())
            {
                case GOOGLE_AUTHENTICATOR:
                    var optionsGoogleAuth = new VerifyAuthenticatorOptions
                    {
                        Code = userResponse,
                    };
                    // Declared before the try so the catch can read it; when
                    // VerifyAuthenticatorAsync throws it is still null, so the token passed at the
                    // wrong-code return is null.
                    AuthenticationResponse googleChallengeResponse = null;
                    try
                    {
                        // Success means the call returned without an OktaIonApiException; the
                        // returned status is not examined. Exceptions of other types are not
                        // caught here and reach the caller.
                        googleChallengeResponse = await idxClient.VerifyAuthenticatorAsync(optionsGoogleAuth, authenticationResponse.IdxContext);
                        onlineAuthenticationResult = new OnlineAuthenticationResult(ChallengeResponseValidationResult.Success, googleChallengeResponse.TokenInfo?.IdToken);
                    }
                    catch (OktaIonApiException ex)
                    {
                        // Wrong codes are told apart from other failures only by the message text.
                        // Each authenticator matches its own phrase, so a change in the service
                        // wording moves a wrong code into the Failure path.
                        if (ex.Message.Contains(@"Please try again."))
                        {
                            return new OnlineAuthenticationResult(ChallengeResponseValidationResult.Failure, googleChallengeResponse?.TokenInfo?.IdToken);
                        }
                        // Both branches end as Failure with no token; they differ only in that an
                        // unmatched message is logged as a warning.
                        logger.WriteWarningEx($"GoogleAuthenticatorCode Verification Failed. ex={ex.ToString()}");
                        onlineAuthenticationResult = new OnlineAuthenticationResult(ChallengeResponseValidationResult.Failure, null);
                    }
                    break;

                case OKTA_VERIFY_AUTHENTICATOR:
                    // Created for both Okta Verify paths but used only by the TOTP path below.
                    var optionsOvAuth = new OktaVerifyVerifyAuthenticatorOptions();

                    // IDX SDK creates a challenge request for push automatically.
                    if (selectedOnlineFactor.Method.Equals("push", StringComparison.OrdinalIgnoreCase))
                    {
                        // Each call makes one poll on the stored context. For example,
                        // AwaitingChallengeAuthenticatorVerification maps to Pending and Success
                        // maps to Success with the poll's id token.
                        var pollResult = await idxClient.PollAuthenticatorPushStatusAsync(authenticationResponse.IdxContext);

                        var isValidChallengeResponse = TryParseAuthenticationStatus(pollResult.AuthenticationStatus, out var parsedOutChallengeResponse);
                        if (isValidChallengeResponse)
                        {
                            return new OnlineAuthenticationResult(parsedOutChallengeResponse, pollResult.TokenInfo?.IdToken);
                        }

                        logger.WriteWarningEx($"Unknown Push AuthenticationStatus {pollResult.AuthenticationStatus}.");
                        // Any status that TryParseAuthenticationStatus does not map ends as
                        // Failure, and the raw value is logged.
                        return new OnlineAuthenticationResult(ChallengeResponseValidationResult.Failure, pollResult.TokenInfo?.IdToken);
                    }

                    // The user's answer is sent as the TOTP code; a push factor never reaches this
                    // line because its branch returns above.
                    optionsOvAuth.TotpCode = userResponse;
                    try
                    {
                        AuthenticationResponse challengeResponseOktaVerify = await idxClient.VerifyAuthenticatorAsync(optionsOvAuth, authenticationResponse.IdxContext);
                        onlineAuthenticationResult = new OnlineAuthenticationResult(ChallengeResponseValidationResult.Success, challengeResponseOktaVerify.TokenInfo?.IdToken);
                    }
                    catch (OktaIonApiException ex)
                    {
                        // The phrase is matched with a case-sensitive Contains, so only text
                        // containing exactly "Try again." takes the unlogged return.
                        if (ex.Message.Contains(@"Try again."))
                        {
                            return new OnlineAuthenticationResult(ChallengeResponseValidationResult.Failure, null);
                        }
                        logger.WriteWarningEx($"OV Totp failed: {ex.ToString()}");
                        onlineAuthenticationResult = new OnlineAuthenticationResult(ChallengeResponseValidationResult.Failure, null);
                    }
                    break;

                case PHONE_AUTHENTICATOR:
                    var optionsCredentialAuth = new VerifyAuthenticatorOptions
                    {
                        Code = userResponse,
                    };
                    try
                    {
                        // Same rule as the other code paths: any return without an
                        // OktaIonApiException is Success with the response's id token.
                        AuthenticationResponse challengeResponsePhone = await idxClient.VerifyAuthenticatorAsync(optionsCredentialAuth, authenticationResponse.IdxContext);
                        onlineAuthenticationResult = new OnlineAuthenticationResult(ChallengeResponseValidationResult.Success, challengeResponsePhone.TokenInfo?.IdToken);
                    }
                    catch (OktaIonApiException ex)
                    {
                        // Wrong SMS codes are recognised by the "Invalid code" text and return
                        // Failure without a log entry.
                        if (ex.Message.Contains(@"Invalid code"))
                        {
                            return new OnlineAuthenticationResult(ChallengeResponseValidationResult.Failure, null);
                        }
                        logger.WriteWarningEx($"SMS failed: {ex.ToString()}");
                        onlineAuthenticationResult = new OnlineAuthenticationResult(ChallengeResponseValidationResult.Failure, null);
                    }
                    break;

                case EMAIL_AUTHENTICATOR:
                    // Magic link email is not supported by IDX
                    if (string.IsNullOrEmpty(userResponse))
                    {
                        logger.WriteWarningEx($"Magic link poll is not supported by IDX SDK for email factor");
                        // No service call is made, so the caller can repeat this call with an
                        // empty answer and keep getting Pending.
                        return new OnlineAuthenticationResult(ChallengeResponseValidationResult.Pending, null);
                    }

                    // if there is a passcode in email, use it
                    var optionsCredentialAuthEmail = new VerifyAuthenticatorOptions
                    {
                        Code = userResponse,
                    };
                    try
                    {
                        AuthenticationResponse challengeResponseEmail = await idxClient.VerifyAuthenticatorAsync(optionsCredentialAuthEmail, authenticationResponse.IdxContext);
                        // Unlike the other cases, email returns from inside the try and catch and
                        // never reaches the break-and-return path at the end.
                        return new OnlineAuthenticationResult(ChallengeResponseValidationResult.Success, challengeResponseEmail.TokenInfo?.IdToken);
                    }
                    catch (OktaIonApiException ex)
                    {
                        if (ex.Message.Contains(@"Invalid code"))
                        {
                            return new OnlineAuthenticationResult(ChallengeResponseValidationResult.Failure, null);
                        }
                        logger.WriteWarningEx($"Email passcode failed: {ex.ToString()}");
                        return new OnlineAuthenticationResult(ChallengeResponseValidationResult.Failure, null);
                    }
                default:
                    // Reached when the stored factor's name matches none of the four constants.
                    throw new ArgumentException("InvalidCodePathUserResponseVerificationNotSupported");
            }

            // Reached only by the Google Authenticator, Okta Verify TOTP and phone paths after
            // their break.
            return onlineAuthenticationResult;
        }

        /// <summary>
        /// Maps a push poll status to a result. A push still awaiting verification maps to
        /// Pending, Cancelled maps to Failure and Success maps to Success. Any other status
        /// returns false with Unknown.
        /// </summary>
        private bool TryParseAuthenticationStatus(AuthenticationStatus authenticationStatus, out ChallengeResponseValidationResult challengeResponseValidationResult)
        {
            switch (authenticationStatus)
            {
                case AuthenticationStatus.AwaitingChallengeAuthenticatorVerification:
                    challengeResponseValidationResult = ChallengeResponseValidationResult.Pending;
                    return true;
                case AuthenticationStatus.Cancelled:
                    challengeResponseValidationResult = ChallengeResponseValidationResult.Failure;
                    return true;
                case AuthenticationStatus.Success:
                    challengeResponseValidationResult = ChallengeResponseValidationResult.Success;
                    return true;
                default:
                    // AuthenticateAsync also logs the raw status when this returns false, so an
                    // unmapped push status writes two warnings.
                    logger.WriteWarningEx($"Unknown status {authenticationStatus}");
                    challengeResponseValidationResult = ChallengeResponseValidationResult.Unknown;
                    return false;
            }
        }

        private IdxConfiguration GetIdxConfiguration()
        {
            // Redirect URI and ACR value are fixed literals; only issuer, client id and secret
            // come from configuration.
            return new IdxConfiguration
            {
                Issuer = configuration.OrgUrl,
                ClientId = configuration.ClientId,
                ClientSecret = configuration.ClientSecret,
                Scopes = new List<string>() { "openid" },
                RedirectUri = "com.okta.desktop-logon://oauth/callback",
                AcrValue = "urn:okta:app:mfa:attestation"
            };
        }

        /// <summary>
        /// Okta Verify, Google Authenticator, phone and email produce factors here. For any other
        /// authenticator the list is empty, and the caller then skips that authenticator.
        /// </summary>
        private IList<IOnlineFactor> ConvertToOnlineFactor(IAuthenticator authenticator)
        {
            // Starts empty and is never null, so an unmatched name yields an empty list that the
            // caller's count check skips.
            IList<IOnlineFactor> onlineFactors = new List<IOnlineFactor>();

            // Okta Verify with neither Totp nor Push among its method types adds nothing and is
            // skipped like an unknown name.
            if (authenticator.Name.ToUpper() == OKTA_VERIFY_AUTHENTICATOR)
            {
                // For OV, break into two online factors - one for Totp and one for Push
                if (authenticator.MethodTypes.Contains(AuthenticatorMethodType.Totp))
                {
                    // TOTP gets sequence 2 and push sequence 1, so after the caller's sort push is
                    // listed before TOTP although it is added second.
                    onlineFactors.Add(GetOnlineFactorFromAuthenticator(authenticator, "totp", FactorType.Passcode, 2));
                }
                if (authenticator.MethodTypes.Contains(AuthenticatorMethodType.Push))
                {
                    onlineFactors.Add(GetOnlineFactorFromAuthenticator(authenticator, "push", FactorType.Poll, 1));
                }
            }
            else if (authenticator.Name.ToUpper() == GOOGLE_AUTHENTICATOR)
            {
                onlineFactors.Add(GetOnlineFactorFromAuthenticator(authenticator, "totp", FactorType.Passcode, 1));
            }
            else if (authenticator.Name.ToUpper() == PHONE_AUTHENTICATOR)
            {
                onlineFactors.Add(GetOnlineFactorFromAuthenticator(authenticator, "sms", FactorType.Passcode, 1));
            }
            else if (authenticator.Name.ToUpper() == EMAIL_AUTHENTICATOR)
            {
                // PasscodeOrPoll matches AuthenticateAsync, which accepts either a code or an
                // empty answer that returns Pending.
                onlineFactors.Add(GetOnlineFactorFromAuthenticator(authenticator, "email", FactorType.PasscodeOrPoll, 1));
            }

            return onlineFactors;
        }

        /// <summary>
        /// For Okta Verify, Method must stay "push" or "totp". SelectAuthenticatorAsync and
        /// AuthenticateAsync compare it to "push", ignoring case, and treat anything else as a code.
        /// </summary>
        private IOnlineFactor GetOnlineFactorFromAuthenticator(IAuthenticator authenticator, string method, FactorType factorType, int sequence)
        {
            // Authenticator copies the name as the service gave it; the switches upper-case it
            // before comparing, so its casing does not matter there.
            return new OnlineFactor()
            {
                Method = method,
                Authenticator = authenticator.Name,
                AuthenticatorId = authenticator.Id,
                EnrollmentId = authenticator.EnrollmentId,
                Profile = authenticator.Profile,
                FactorType = factorType,
                DisplaySequence = sequence
            };
        }
    }
}
