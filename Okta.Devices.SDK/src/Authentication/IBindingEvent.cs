/*
 * Gives the inside of the assembly a view of one device challenge, since the interface is
 * internal. It holds the requested signals and integrations, org and user identity, mediation,
 * verification and consent settings, the binding type and loopback caller, and the original
 * challenge request.
 */
using Okta.Devices.SDK.Serialization;
using System.Collections.Generic;

namespace Okta.Devices.SDK.Authentication
{
    internal interface IBindingEvent
    {
        IList<string> RequestedSignals { get; }

        IList<DeviceChallengeIntegration> RequestedIntegrations { get; }

        IList<DeviceChallengeIntegration> RequestedSignalProviders { get; }

        string TransactionId { get; }

        string OrgId { get; }

        string OrgUrl { get; }

        string AppName { get; }

        string Nonce { get; }

        string UserId { get; }

        string LoginHint { get; }

        UserMediationType UserMediation { get; }

        UserVerificationType UserVerification { get; }

        bool UserInteractionRequired { get; }

        string MethodEnrollmentId { get; }

        AuthenticationMethodType VerificationMethodType { get; }

        IList<VerificationCredentialType> RequestedCredentialTypes { get; }

        string VerificationUrl { get; }

        IList<CertificateIssuerInfo> MDMAttestationIssuers { get; }

        string Origin { get; }

        /// <summary>
        /// This line spells out the Bindings namespace because it has no using directive among this
        /// file's imports.
        /// </summary>
        Bindings.AuthenticatorBindingType BindingType { get; }

        UserConsentType UserConsent { get; }

        LoopbackCallerContext LoopbackCaller { get; }

        string RequestReferrer { get; }

        bool SpecificMethodRequested { get; }

        string OriginalChallengeRequest { get; }

        /// <summary>
        /// Every member above is a get-only property, so after the event is built this method and
        /// SetUserConsent are its only mutators.
        /// </summary>
        void UpdateMethodsEnrollmentId(string enrollmentId);

        void SetUserConsent(UserConsentType userConsent);
    }
}
