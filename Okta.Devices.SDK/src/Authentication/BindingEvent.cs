/*
 * Builds the details of one device challenge binding from the parsed token request payload and the
 * challenge event that triggered it. The constructor copies most values as they are, then derives
 * the requested credential types, the login hint and user id, defaults for mediation and
 * verification, and whether the user must interact. The order matters: credential types read
 * VerificationMethodType, and the interaction decision reads Origin. After construction, the
 * public methods change only the method enrollment id and the user consent, and each guards
 * against some overwrites.
 */
using Okta.Devices.SDK.Bindings;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Extensions.User;
using Okta.Devices.SDK.Serialization;
using System;
using System.Collections.Generic;

namespace Okta.Devices.SDK.Authentication
{
    /// <summary>
    /// A encapsulation of the necessarily information for a method binding event.
    /// Each supported platform implementation of <see cref="IAuthenticatorBindingHandler"/> can use the
    /// properties in the object to properly show passcode and problem channels to the user.
    /// </summary>
    internal class BindingEvent : IBindingEvent
    {
        /// <summary>
        /// Initializes an instance of the <see cref="BindingEvent" />.
        /// </summary>
        /// <param name="payload">The parsed payload of the original challenge request.</param>
        /// <param name="challengeEvent">The <see cref="IDeviceChallengeEvent"/> that triggered the binding event.</param>
        internal BindingEvent(DeviceChallengeTokenRequestPayload payload, IDeviceChallengeEvent challengeEvent)
        {
            // The payload is checked before any of its fields are read.
            payload.EnsureNotNull(nameof(payload));

            Nonce = payload.Nonce;
            VerificationUrl = payload.VerificationUri;
            OrgId = payload.OrgId;
            OrgUrl = payload.Issuer;
            AppName = payload.AppName;
            TransactionId = payload.TransactionId;
            MethodEnrollmentId = payload.MethodEnrollmentId;
            VerificationMethodType = VerificationMethodConstants.GetAuthenticationMethodType(payload.Method);
            RequestedSignals = payload.Signals;
            RequestedIntegrations = payload.Integrations;
            RequestedSignalProviders = payload.SignalProviders;
            MDMAttestationIssuers = payload.MdmAttestationIssuers;
            Origin = challengeEvent?.Origin;
            // Consent starts at None, which SetUserConsent treats as a state that may always be
            // overwritten.
            UserConsent = UserConsentType.None;
            RequestReferrer = payload.RequestReferrer;
            // This is fixed at construction from the payload alone, so a later
            // UpdateMethodsEnrollmentId call does not change it.
            SpecificMethodRequested = !string.IsNullOrEmpty(payload.MethodEnrollmentId);
            
            // This must run after VerificationMethodType is assigned above, because the keyTypes
            // fallback reads it.
            GetVerificationCredentialTypes(payload);

            (LoginHint, UserId) = GetLoginHintAndUserId(payload, challengeEvent);
            // This must run after Origin is assigned above, because an Optional mediation decides
            // interaction from Origin.
            UserInteractionRequired = GetUserInteractionRequired(payload);
            // The raw request text, the binding type and the loopback caller details come only
            // from the challenge event, not from the payload.
            OriginalChallengeRequest = challengeEvent.ChallengeRequest;
            BindingType = challengeEvent.BindingType;
            // Groups the calling binary's path, name, validation status, signer context and app
            // version into one object for binding handlers.
            LoopbackCaller = new LoopbackCallerContext(
                challengeEvent.BinaryPath,
                challengeEvent.BinaryName,
                challengeEvent.ValidationStatus,
                challengeEvent.SignerContext,
                challengeEvent.AppVersion);
        }

        /// <inheritdoc/>
        public IList<string> RequestedSignals { get; }

        /// <inheritdoc/>
        public IList<DeviceChallengeIntegration> RequestedIntegrations { get; }

        /// <inheritdoc/>
        public IList<DeviceChallengeIntegration> RequestedSignalProviders { get; }

        /// <inheritdoc/>
        public string TransactionId { get; }

        /// <inheritdoc/>
        public string OrgId { get; }

        /// <inheritdoc/>
        public string OrgUrl { get; }

        /// <inheritdoc/>
        public string AppName { get; }

        /// <inheritdoc/>
        public string Nonce { get; }

        /// <inheritdoc/>
        public string UserId { get; }

        /// <inheritdoc/>
        public string LoginHint { get; }

        /// <inheritdoc/>
        public string OriginalChallengeRequest { get; }

        /// <inheritdoc/>
        public UserMediationType UserMediation { get; private set; }

        /// <inheritdoc/>
        public UserVerificationType UserVerification { get; private set; }

        /// <inheritdoc/>
        public string MethodEnrollmentId { get; private set; }

        /// <inheritdoc/>
        public AuthenticationMethodType VerificationMethodType { get; }

        /// <inheritdoc/>
        public IList<VerificationCredentialType> RequestedCredentialTypes { get; private set; }

        /// <inheritdoc/>
        public string VerificationUrl { get; }

        /// <inheritdoc/>
        public IList<CertificateIssuerInfo> MDMAttestationIssuers { get; }

        /// <inheritdoc/>
        public string Origin { get; }

        /// <inheritdoc/>
        public AuthenticatorBindingType BindingType { get; }

        /// <inheritdoc/>
        public UserConsentType UserConsent { get; private set; }

        /// <inheritdoc/>
        public LoopbackCallerContext LoopbackCaller { get; private set; }

        /// <inheritdoc/>
        public bool SpecificMethodRequested { get; }

        /// <inheritdoc/>
        public string RequestReferrer { get; }

        /// <inheritdoc/>
        public bool UserInteractionRequired { get; }

        /// <inheritdoc/>
        public void UpdateMethodsEnrollmentId(string enrollmentId)
        {
            // The enrollment id is write-once. While it is null or empty, any value is accepted,
            // including null or empty, which leaves it open to a later set.
            if (!string.IsNullOrEmpty(MethodEnrollmentId))
            {
                // Setting the same id again is a no-op, and case is ignored. For example, "AbC"
                // after "abc" returns here, while "xyz" after "abc" throws below.
                if (MethodEnrollmentId.Equals(enrollmentId, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                throw new InvalidOperationException("The enrollment id of the method is already set and cannot be reset.");
            }

            MethodEnrollmentId = enrollmentId;
        }

        /// <inheritdoc/>
        public void SetUserConsent(UserConsentType newConsentValue)
        {
            // Consent may be freely replaced while it is None or ApprovedUserVerification. From
            // any other value, only CancelledUserVerification or DeniedConsentPrompt may be set.
            // For example, from a value other than those two, setting ApprovedUserVerification
            // throws, but DeniedConsentPrompt succeeds.
            if (UserConsent != UserConsentType.None && UserConsent != UserConsentType.ApprovedUserVerification &&
                newConsentValue != UserConsentType.CancelledUserVerification &&
                newConsentValue != UserConsentType.DeniedConsentPrompt)
            {
                throw new InvalidOperationException($"User consent was already set to a value {UserConsent} that cannot be reset to {newConsentValue}.");
            }

            UserConsent = newConsentValue;
        }

        /// <summary>
        /// Maps a userVerification value to credential types. None gives only ProofOfPossession and
        /// Required gives only UserPresence. Discouraged lists ProofOfPossession first, while
        /// Preferred, Unknown and any unlisted value list UserPresence first.
        /// </summary>
        private static IList<VerificationCredentialType> GetVerificationCredentialTypesFromUserVerification(UserVerificationType verificationType)
        {
            switch (verificationType)
            {
                case UserVerificationType.None:
                    return new List<VerificationCredentialType>
                    {
                        VerificationCredentialType.ProofOfPossession,
                    };
                case UserVerificationType.Discouraged:
                    return new List<VerificationCredentialType>
                    {
                        VerificationCredentialType.ProofOfPossession,
                        VerificationCredentialType.UserPresence,
                    };
                case UserVerificationType.Required:
                    return new List<VerificationCredentialType>
                    {
                        VerificationCredentialType.UserPresence,
                    };
                case UserVerificationType.Unknown:
                case UserVerificationType.Preferred:
                default:
                    return new List<VerificationCredentialType>
                    {
                        VerificationCredentialType.UserPresence,
                        VerificationCredentialType.ProofOfPossession,
                    };
            }
        }

        /// <summary>
        /// Only the SignedNonce method yields entries; any other method returns an empty list.
        /// Matching ignores case, unrecognised strings are skipped and repeats are kept. For
        /// example, ["proofOfPossession", "PROOFOFPOSSESSION", "other"] gives two ProofOfPossession
        /// entries. The caller passes only a non-empty list.
        /// </summary>
        private static IList<VerificationCredentialType> GetVerificationCredentialTypesFromKeyTypes(AuthenticationMethodType methodType, IList<string> requestedCredentials)
        {
            IList<VerificationCredentialType> verificationCredentials = new List<VerificationCredentialType>();
            if (methodType == AuthenticationMethodType.SignedNonce)
            {
                foreach (string credentialType in requestedCredentials)
                {
                    if ("proofOfPossession".Equals(credentialType, StringComparison.OrdinalIgnoreCase))
                    {
                        verificationCredentials.Add(VerificationCredentialType.ProofOfPossession);
                    }
                    else if ("userVerification".Equals(credentialType, StringComparison.OrdinalIgnoreCase))
                    {
                        verificationCredentials.Add(VerificationCredentialType.UserPresence);
                    }
                }
            }

            return verificationCredentials;
        }

        /// <summary>
        /// Chooses between the outer session's login hint and the payload's login hint. The
        /// payload's user id is returned only when the two hints are judged compatible.
        /// </summary>
        private static (string loginHint, string userId) GetLoginHintAndUserId(DeviceChallengeTokenRequestPayload payload, IDeviceChallengeEvent challengeEvent)
        {
            // For loopback calls, prioritize the loginHint used on the outer authentication session
            // in case the user hasn't done account recovery yet and doesn't match the email stored on Okta Verify.
            if (challengeEvent.OuterLoginHint.IsFullEmailMatch(payload.LoginHint))
            {
                return (challengeEvent.OuterLoginHint, payload.UserId);
            }

            // With no outer hint, or when the payload hint is a short-name match of the outer one,
            // the payload's own hint and user id are used together.
            if (string.IsNullOrEmpty(challengeEvent.OuterLoginHint) ||
                payload.LoginHint.IsShortNameMatch(challengeEvent.OuterLoginHint))
            {
                return (payload.LoginHint, payload.UserId);
            }

            // The outer hint differs from the payload hint, so the outer hint wins and the user id
            // is left null.
            return (challengeEvent.OuterLoginHint, default);
        }

        /// <summary>
        /// Precedence is a known userVerification value first, then a non-empty keyTypes array,
        /// then a default. In the keyTypes branch a method other than SignedNonce ends with an
        /// empty list.
        /// </summary>
        private void GetVerificationCredentialTypes(DeviceChallengeTokenRequestPayload payload)
        {
            if (payload.UserVerification != UserVerificationType.Unknown)
            {
                RequestedCredentialTypes = GetVerificationCredentialTypesFromUserVerification(payload.UserVerification);
            }
            else if (payload.KeyTypes?.Length > 0)
            {
                OktaAuthenticator.Logger.WriteInfoEx($"Falling back to keyTypes field {payload.KeyTypes.ItemsToSingleString()}.");

                RequestedCredentialTypes = GetVerificationCredentialTypesFromKeyTypes(VerificationMethodType, payload.KeyTypes);
            }
            else
            {
                // Here payload.UserVerification is Unknown, so the mapping takes its default case
                // and returns UserPresence then ProofOfPossession, which is the "preferred" result
                // the warning names.
                OktaAuthenticator.Logger.WriteWarningEx($"Failed to parse requested credentials from userVerification and keyTypes, falling back to user verification preferred {payload.UserVerificationString} {payload.KeyTypes.ItemsToSingleString()}.");

                RequestedCredentialTypes = GetVerificationCredentialTypesFromUserVerification(payload.UserVerification);
            }
        }

        /// <summary>
        /// This returns true if the user is required to perform a user presence interaction.
        /// This could be either, they need to select the method or perform a user verification such as a pin/password or biometrics to perform
        /// this operation.
        /// </summary>
        /// <param name="payload">The related payload.</param>
        /// <returns>true if the user is required to touch their device.</returns>
        private bool GetUserInteractionRequired(DeviceChallengeTokenRequestPayload payload)
        {
            // UserMediation is assigned only in this method, so after construction it never holds
            // Unknown.
            if (payload.UserMediation == UserMediationType.Unknown)
            {
                OktaAuthenticator.Logger.WriteWarningEx($"Unknown user mediation type {payload.UserMediationString}, falling back to optional.");

                UserMediation = UserMediationType.Optional;
            }
            else
            {
                UserMediation = payload.UserMediation;
            }

            // The stored UserVerification is normalised to Preferred, while
            // RequestedCredentialTypes were derived from the raw payload value. Unknown and
            // Preferred map to the same list, so the two agree.
            if (payload.UserVerification == UserVerificationType.Unknown)
            {
                OktaAuthenticator.Logger.WriteWarningEx($"Unknown user user verification type {payload.UserVerificationString}, falling back to preferred.");

                UserVerification = UserVerificationType.Preferred;
            }
            else
            {
                UserVerification = payload.UserVerification;
            }

            // None never needs interaction and Required always does. Optional, or any other value,
            // needs interaction only when Origin is null or empty. For example, Optional with a
            // non-empty Origin returns false.
            switch (UserMediation)
            {
                case UserMediationType.None:
                    return false;
                case UserMediationType.Required:
                    return true;
                case UserMediationType.Optional:
                default:
                    return string.IsNullOrEmpty(Origin);
            }
        }
    }
}
