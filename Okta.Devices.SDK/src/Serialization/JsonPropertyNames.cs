namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    /// JSON property name that are shared between online server and device to send or receive data.
    /// </summary>
    public static class JsonPropertyNames
    {
        #region JWT Constants
        /// <summary>
        /// JWT token subtype/purpose - Default.
        /// </summary>
        public const string TokenTypeDefault = "JWT";

        /// <summary>
        /// JWT token subtype/purpose - Update enrollment.
        /// </summary>
        public const string TokenTypeOktaDeviceBind = "okta-devicebind+jwt";

        /// <summary>
        /// JWT token subtype/purpose - Create enrollment.
        /// </summary>
        public const string TokenTypeOktaDeviceBindPartial = "okta-devicebind+partialjwt";

        /// <summary>
        /// JWT use - Update enrollment.
        /// </summary>
        public const string TokenTypeOktaEnrollmentUpdate = "okta-enrollmentupdate+jwt";

        /// <summary>
        /// JWT claim key - Issuer.
        /// </summary>
        public const string TokenClaimIssuer = "iss";

        /// <summary>
        /// JWT header Type.
        /// </summary>
        public const string TokenClaimType = "typ";

        /// <summary>
        /// JWT Header - Signing algorithm.
        /// </summary>
        public const string TokenClaimAlgorithm = "alg";

        /// <summary>
        /// JWT header - Certificate chain.
        /// </summary>
        public const string TokenClaimCertificateChain = "x5c";

        /// <summary>
        /// JWT header - Thumbprint about the attestation.
        /// </summary>
        public const string TokenClaimCertificateHash = "x5t";

        /// <summary>
        /// JWT header - key identifier.
        /// Maps to jwk kid to lookup the signing key .
        /// </summary>
        public const string TokenClaimKeyId = "kid";

        /// <summary>
        /// JWT claim key - Audience.
        /// </summary>
        public const string TokenClaimAudience = "aud";

        /// <summary>
        /// JWT claim key - Thumbprint about the unique user
        /// </summary>
        public const string TokenClaimSubject = "sub";

        /// <summary>
        /// JWT claim key - Creation instant of the Jwt
        /// </summary>
        public const string TokenClaimIssuedAt = "iat";

        /// <summary>
        /// JWT claim key - Instant token should not be used prior to this value
        /// </summary>
        public const string TokenClaimNotBefore = "nbf";

        /// <summary>
        /// JWT claim key - Instant token should not be used prior after this value
        /// </summary>
        public const string TokenClaimExpirationTime = "exp";

        /// <summary>
        /// JWT claim key - Token identifier.
        /// </summary>
        public const string TokenClaimTokenId = "jti";

        /// <summary>
        /// JWT claim key - Token transaction identifier
        /// </summary>
        public const string TokenClaimTokenTransactionId = "tx";

        /// <summary>
        /// JWT claim key -  Array by Requestor of what authentication methods worked up to that  corresponding to a token
        /// </summary>
        public const string TokenClaimTokenAuthenticationMethods = "amr";

        /// <summary>
        /// JWT claim key - Device signals
        /// </summary>
        public const string TokenClaimTokenSignals = "deviceSignals";

        /// <summary>
        /// JWT claim key - Integration signals
        /// </summary>
        public const string TokenClaimTokenIntegrationSignals = "integrations";

        /// <summary>
        /// JWT claim key - Origin or the actual client that requested the initial challenge
        /// </summary>
        public const string TokenClaimTokenOrigin = "originHeader";

        /// <summary>
        /// JWT claim key - User Consent result
        /// </summary>
        public const string TokenClaimTokenUserConsent = "userConsent";

        /// <summary>
        /// JWT claim key - Binding Type
        /// </summary>
        public const string TokenClaimTokenBindingType = "bindingType";

        /// <summary>
        /// JWT claim key - Challenge Response Context
        /// </summary>
        public const string TokenClaimTokenChallengeResponseContext = "challengeResponseContext";

        /// <summary>
        /// JWT claim key - User Verification
        /// </summary>
        public const string TokenClaimTokenUvRequirement = "userVerification";

        /// <summary>
        /// JWT claim key - Device client application instance
        /// </summary>
        public const string TokenClaimAppInstanceID = "appInstanceId";

        /// <summary>
        /// JWT claim key - User Verification entities
        /// </summary>
        public const string TokenClaimUserVerificationMethods = "userVerificationMethods";

        /// <summary>
        /// JWT claim - User unique identifier
        /// </summary>
        public const string TokenClaimUserId = "userId";

        /// <summary>
        /// JWT claim - login hint
        /// </summary>
        public const string TokenClaimLoginHint = "loginHint";

        /// <summary>
        /// JWT claim - requested mediation
        /// </summary>
        public const string TokenClaimMediation = "userMediation";

        /// <summary>
        /// JWT claim - requested user verification
        /// </summary>
        public const string TokenClaimUserVerification = "userVerification";

        /// <summary>
        /// JWT claim - signer context
        /// </summary>
        public const string TokenClaimTokenCallerContext = "callerContext";

        /// <summary>
        /// JWT claim - signer path
        /// </summary>
        public const string TokenClaimTokenCallerBinaryPath = "binaryPath";

        /// <summary>
        /// JWT claim - caller binary identifier
        /// </summary>
        public const string TokenClaimTokenCallerBinaryIdentifier = "binaryIdentifier";

        /// <summary>
        /// JWT claim - caller validation status
        /// </summary>
        public const string TokenClaimTokenCallerValidationStatus = "validationStatus";

        /// <summary>
        /// JWT claim - caller binary signer context
        /// </summary>
        public const string TokenClaimTokenCallerSignerContext = "signerContext";

        /// <summary>
        /// JWT claim - caller binary version number
        /// </summary>
        public const string TokenClaimTokenCallerBinaryVersion = "applicationVersion";

        /// <summary>
        /// JWT claim - caller binary cert subject
        /// </summary>
        public const string TokenClaimTokenCallerCertSubject = "distinguishedName";

        /// <summary>
        /// JWT claim - caller binary public key hash
        /// </summary>
        public const string TokenClaimTokenCallerCertPubKeySha256 = "keyIdentifier";
        #endregion

        #region JWK Key Constants
        /// <summary>
        /// JWT Key claim - Key protection.
        /// </summary>
        public const string JsonWebKeyProtectionClaim = "okta:kpr";

        /// <summary>
        /// JWT Key claim value - Software protected.
        /// </summary>
        public const string JsonWebKeyProtectionSoftware = "SOFTWARE";

        /// <summary>
        /// JWT Key claim value - Hardware protected
        /// </summary>
        public const string JsonWebKeyProtectionHardware = "HARDWARE";
        #endregion

        #region Enum Value Constants
        /// <summary>
        /// Claim - None
        /// </summary>
        public const string EnumValueNone = "NONE";

        /// <summary>
        /// Claim - Required
        /// </summary>
        public const string EnumValueRequired = "REQUIRED";

        /// <summary>
        /// Claim - Optional
        /// </summary>
        public const string EnumValueOptional = "OPTIONAL";

        /// <summary>
        /// Claim - Discouraged
        /// </summary>
        public const string EnumValueDiscouraged = "DISCOURAGED";

        /// <summary>
        /// Claim - Preferred
        /// </summary>
        public const string EnumValuePreferred = "PREFERRED";

        /// <summary>
        /// Claim = User consent approved because they approved a consent prompt
        /// </summary>
        public const string EnumUserConsentApprovedConsent = "APPROVED_CONSENT_PROMPT";

        /// <summary>
        /// Claim = User consent aoreved becuss they approved a user verification challenge
        /// </summary>
        public const string EnumUserConsentApprovedUserVerification = "APPROVED_USER_VERIFICATION";

        /// <summary>
        /// User consent denied because they denied a consent prompt
        /// </summary>
        public const string EnumUserConsentDeniedConsent = "DENIED_CONSENT_PROMPT";

        /// <summary>
        /// User consent denied because the user denieda user verification prompt (such as biometrics)
        /// </summary>
        public const string EnumUserConsentCancelledUserVerification = "CANCELLED_USER_VERIFICATION";

        /// <summary>
        /// User consent denied because user verification is currently unavailable
        /// </summary>
        public const string EnumUserConsentUserVerificationTemporarilyUnavailable = "UV_TEMPORARILY_UNAVAILABLE";

        /// <summary>
        /// User consent denied because user verification is permanently unavailable
        /// </summary>
        public const string EnumUserConsentUserVerificationPermantentlyUnavailable = "UV_PERMANENTLY_UNAVAILABLE";

        /// <summary>
        /// User consent denied because the user has abandoned authentication
        /// </summary>
        public const string EnumUserConsentUserAbandoned = "USER_ABANDONED";

        /// <summary>
        /// Challenge method value for Windows platform where loop back is used to send signal responses back onto the client.
        /// </summary>
        public const string EnumChallengeMethodLoopback = "LOOPBACK";

        /// <summary>
        /// Challenge method value for Apple platform where Apple App Single-Sign-On is
        /// used to send signal responses back onto the client.
        /// </summary>
        public const string EnumChallengeMethodAppleSsoExt = "APPLE_SSO_EXTENSION";

        /// <summary>
        /// Challenge method to interface with the client using Universal Task Link
        /// </summary>
        public const string EnumChallengeMethodUniversalLink = "UNIVERSAL_LINK";

        /// <summary>
        /// Challenge method where Android App Link is used to send signal responses back onto the client
        /// </summary>
        public const string EnumChallengeMethodAppLink = "APP_LINK";

        /// <summary>
        /// Challenge method where Custom URI mechanism is used to send signal responses back onto the client
        /// </summary>
        public const string EnumChallengeMethodCustomUri = "CUSTOM_URI";
        
        /// <summary>
        /// Signal claim - enum value stating success of caller signature validation.
        /// </summary>
        public const string EnumSignatureValidationSuccess = "SUCCESS";

        /// <summary>
        /// Signal claim - enum value stating failure of caller signature validation.
        /// </summary>
        public const string EnumSignatureValidationFailure = "SIGNATURE_VALIDATION_FAILURE";

        /// <summary>
        /// Signal claim - enum value stating no signature on caller.
        /// </summary>
        public const string EnumSignatureValidationNoSignature = "NO_SIGNATURE";

        /// <summary>
        /// Signal claim - enum value stating untrusted signing cert.
        /// </summary>
        public const string EnumSignatureValidationUntrustedChain = "SIGNER_UNTRUSTED_CHAIN";

        /// <summary>
        /// Signal claim - enum value stating signing cert revoked.
        /// </summary>
        public const string EnumSignatureValidationSignerRevoked = "SIGNER_REVOKED";

        /// <summary>
        /// Signal claim - enum value stating signing cert expired.
        /// </summary>
        public const string EnumSignatureValidationSignerExpired = "SIGNER_EXPIRED";

        /// <summary>
        /// Signal claim - enum value stating unknown signature error.
        /// </summary>
        public const string EnumSignatureValidationUnknown = "UNKNOWN_VALIDATION_FAILURE";
        
        #endregion

        #region Signal Hub Constants
        /// <summary>
        /// JWT claim key - Challenge Request instance
        /// </summary>
        public const string ChallengeRequest  = "challengeRequest";

        /// <summary>
        /// JWT claim key - Challenge Response instance
        /// </summary>
        public const string ChallengeResponse = "challengeResponse";

        /// <summary>
        /// JWT claim key - Nonce
        /// </summary>
        public const string ChallengeNonce = "nonce";

        /// <summary>
        /// JWT claim key - Url for device client to return the signed response on.
        /// </summary>
        public const string ChallengeVerificationUrl = "verificationUri";

        /// <summary>
        /// JWT claim key - Device Challenge URI used by the authentication provider (Okta Identiy Engine) - this is the actual domain to post the device response
        /// back onto the authentication provider.
        /// </summary>
        public const string ChallengeDeviceChallengeUrl = "deviceChallengeUri";

        /// <summary>
        /// JWT claim key - Signals to collect for continued authentication.
        /// </summary>
        public const string ChallengeSignals = "signals";

        /// <summary>
        /// JWT claim key - list/name of signals to request (no signal values included)
        /// </summary>
        public const string ChallengePluginIntegrations = "integrations";

        /// <summary>
        /// JWT claim key - list of provider to request.
        /// </summary>
        public const string ChallengeSignalProviders = "signalProviders";

        /// <summary>
        /// JWT claim key - Signal collection context claim.
        /// </summary>
        public const string ChallengeTransactionId = "transactionId";

        /// <summary>
        /// JWT claim key - Attestation issuers for which client needs signed device atetstation.
        /// </summary>
        public const string ChallengeMdmAttestationIssuers = "mdmAttestationIssuers";

        /// <summary>
        /// JWT claim key - Attestation issuers - AKI
        /// </summary>
        public const string ChallengeMdmAttestationIssuerAki = "aki";

        /// <summary>
        /// JWT claim key - Attestation issuer dn
        /// </summary>
        public const string ChallengeMdmAttestationIssuerDN = "issuerDN";

        /// <summary>
        /// JWT claim key - Okta Org Identifier.
        /// </summary>
        public const string ChallengeOrganizationId = "orgId";

        /// <summary>
        /// JWT claim key - App Instance Name.
        /// </summary>
        public const string ChallengeAppInstanceName = "appInstanceName";

        /// <summary>
        /// JWT claim key - Key Type
        /// </summary>
        public const string ChallengeKeyType = "keyType";

        /// <summary>
        /// JWT claim key - Key Types
        /// </summary>
        public const string ChallengeKeyTypes = "keyTypes";

        /// <summary>
        /// JWT claim key - Method Type
        /// </summary>
        public const string ChallengeMethodType = "method";

        /// <summary>
        /// JWT claim key - Method Enrollment Id
        /// </summary>
        public const string ChallengeMethodEnrollId = "methodEnrollmentId";

        /// <summary>
        /// JWT claim key - Okta version
        /// </summary>
        public const string ChallengeVersion = "ver";

        /// <summary>
        /// JWT claim key - Origin
        /// </summary>
        public const string ChallengeReferrer = "requestReferrer";

        #endregion

        #region Plugin Integration Constants
        /// <summary>
        /// JWT claim key - Plugin Name.
        /// </summary>
        public const string PluginIntegrationName = "name";

        /// <summary>
        /// JWT claim key - Plugin Configuration.
        /// </summary>
        public const string PluginIntegrationConfiguration = "configuration";

        /// <summary>
        /// JWT claim key - Plugin type flag 
        /// </summary>
        public const string PluginIntegrationType = "type";

        /// <summary>
        /// JWT claim key - Plugin type flag 
        /// </summary>
        public const string PluginIntegrationFormat = "format";

        /// <summary>
        /// JWT claim key - Plugin Description.
        /// </summary>
        public const string PluginIntegrationDescription = "description";

        /// <summary>
        /// JWT claim key - Plugin Location.
        /// </summary>
        public const string PluginIntegrationLocation = "location";

        /// <summary>
        /// JWT claim key - Plugin signals
        /// </summary>
        public const string PluginIntegrationSignal = "signal";

        /// <summary>
        /// Jwt claim key - Time the integration signal was collected. 
        /// </summary>
        public const string PluginIntegrationTimeCollected = "timeCollected";

        /// <summary>
        /// JWT claim key - Plugin Error
        /// </summary>
        public const string PluginIntegrationError = "error";

        /// <summary>
        /// JWT claim key - Plugin Error Code
        /// </summary>
        public const string PluginIntegrationErrorCode = "errorCode";

        /// <summary>
        /// JWT claim key - Plugin Arguments
        /// </summary>
        public const string PluginIntegrationArguments = "arguments";

        /// <summary>
        /// JWT claim key - Plugin Availability Checks
        /// </summary>
        public const string PluginIntegrationAvailabilityCheck = "availabilityChecks";

        /// <summary>
        /// JWT claim key - Plugin value
        /// </summary>
        public const string PluginIntegrationValue = "value";

        /// <summary>
        /// JWT claiom key - Plugin availability service value
        /// </summary>
        public const string PluginAvailabilityEnumService = "SERVICE_RUNNING";

        /// <summary>
        /// JWT claim key - Plugin availability process value
        /// </summary>
        public const string PluginAvailabilityEnumProcess = "PROCESS_RUNNING";

        /// <summary>
        /// JWT claim key - Authentication Type
        /// </summary>
        public const string PluginAuthenticationType = "authenticationType";

        #endregion

        #region API Payload Constants
        /// <summary>
        /// Okta API device property.
        /// </summary>
        public const string ApiPayloadPropertyDevice = "device";

        /// <summary>
        /// Okta API Id property.
        /// </summary>
        public const string ApiPayloadPropertyId = "id";

        /// <summary>
        /// Okta API link property
        /// </summary>
        public const string ApiPayloadPropertyLinks = "_links";

        /// <summary>
        /// Okta API methods property
        /// </summary>
        public const string ApiPayloadPropertyMethods = "methods";

        /// <summary>
        /// Okta API settings property
        /// </summary>
        public const string ApiPayloadPropertySettings = "settings";

        /// <summary>
        /// Okta API pipeline property
        /// </summary>
        public const string ApiPayloadPropertyPipeline = "pipeline";

        /// <summary>
        /// Okta API alternates property
        /// </summary>
        public const string ApiPayloadPropertyAlternates = "alternates";
        
        /// <summary>
        /// Okta API keys property
        /// </summary>
        public const string ApiPayloadPropertyKeys = "keys";

        /// <summary>
        /// Okta API key property
        /// </summary>
        public const string ApiPayloadPropertyKey = "key";

        /// <summary>
        /// Okta API status property
        /// </summary>
        public const string ApiPayloadPropertyStatus = "status";

        /// <summary>
        /// Okta API created timesatmp property
        /// </summary>
        public const string ApiPayloadPropertyCreated = "created";

        /// <summary>
        /// Okta API last timestamp property
        /// </summary>
        public const string ApiPayloadPropertyLastUpdated = "lastUpdated";

        /// <summary>
        /// Okta API profile property
        /// </summary>
        public const string ApiPayloadPropertyProfile = "profile";

        /// <summary>
        /// Okta API device display name
        /// </summary>
        public const string ApiPayloadPropertyName = "name";

        /// <summary>
        /// Okta API embedded
        /// </summary>
        public const string ApiPayloadPropertyEmbedded = "_embedded";

        /// <summary>
        /// API Type
        /// </summary>
        public const string ApiPayloadPropertyType = "type";

        /// <summary>
        /// Okta API status.
        /// </summary>
        public const string ApiPayloadProperty = "status";
        #endregion

        #region Device Properties

        /// <summary>
        /// Device Client Instance Id
        /// </summary>
        public const string DevicePropertyClientInstanceId = "clientInstanceId";

        /// <summary>
        /// Device health signal.
        /// </summary>
        public const string DeviceProperty = "";

        #endregion

        #region ORG Synchronized Settings
        /// <summary>
        /// Analytics Collection setting
        /// </summary>
        public const string OrganizationSettingAnalyticsCollectionEnabled = "analyticsCollectionEnabled";

        /// <summary>
        /// Bug Reporting setting.
        /// </summary>
        public const string OrganizationSettingBugReportingEnabled = "bugReportingEnabled";
        #endregion

        #region Api Device Link

        /// <summary>
        /// Address of the link
        /// </summary>
        public const string ApiLinkAddress = "href";

        /// <summary>
        /// Allowed API method type.
        /// </summary>
        public const string ApiLinkHints = "hints";

        /// <summary>
        /// Allowed API methods this link represents
        /// </summary>
        public const string ApiLinkHintAllowedOperations = "allow";

        /// <summary>
        /// Key for the org URL to use for device features
        /// </summary>
        public const string ApiLinkKeyOrganization = "organization";

        /// <summary>
        /// Alternate link.
        /// </summary>
        public const string ApiLinkKeyAlternate = "alternate";

        /// <summary>
        /// Self Link.
        /// </summary>
        public const string ApiLinkKeySelf = "self";

        #endregion

        #region Okta Verify Config
        /// <summary>
        /// Platform version info.
        /// </summary>
        public const string OktaVerifyConfigPlatformVersionsInfo = "platformVersionsInfo";

        /// <summary>
        /// Windows platform.
        /// </summary>
        public const string OktaVerifyConfigWindowsPlatform = "WINDOWS";

        /// <summary>
        /// OS version.
        /// </summary>
        public const string OktaVerifyConfigOsVersion = "osVersion";

        /// <summary>
        /// Display name.
        /// </summary>
        public const string OktaVerifyConfigDisplayName = "displayName";

        /// <summary>
        /// Is preset.
        /// </summary>
        public const string OktaVerifyConfigIsPreset = "isPreset";

        /// <summary>
        /// Is latest.
        /// </summary>
        public const string OktaVerifyConfigIsLatest = "isLatest";

        /// <summary>
        /// Authenticator Id.
        /// </summary>
        public const string AuthenticatorId = "authenticatorId";

        /// <summary>
        /// Transaction Handle.
        /// </summary>
        public const string TransactionHandle = "transactionHandle";

        /// <summary>
        /// Username.
        /// </summary>
        public const string Username = "username";

        #endregion
    }
}
