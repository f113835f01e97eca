// Stand-in for the identity server (stubs/OrgServer): the JSON the device SDK sends and reads, as its
// payload classes (Okta.Devices.SDK/src/Serialization) name the members.
using System.Runtime.Serialization;

namespace OrgServer
{
    /// <summary>
    /// The org's settings for the device SDK: the "sdk" object of orgserver.json.
    /// </summary>
    [DataContract]
    internal class SdkSettings
    {
        [DataMember(Name = "org_id")]
        public string OrgId { get; set; }

        [DataMember(Name = "org_name")]
        public string OrgName { get; set; }

        /// <summary>
        /// The OAuth client id of the authenticator application: the audience of device challenges.
        /// </summary>
        [DataMember(Name = "client_id")]
        public string ClientId { get; set; }

        [DataMember(Name = "authenticator_id")]
        public string AuthenticatorId { get; set; }

        /// <summary>
        /// NONE, PREFERRED or REQUIRED.
        /// </summary>
        [DataMember(Name = "user_verification")]
        public string UserVerification { get; set; }

        [DataMember(Name = "analytics_collection_enabled")]
        public bool AnalyticsCollectionEnabled { get; set; }

        [DataMember(Name = "bug_reporting_enabled")]
        public bool BugReportingEnabled { get; set; }
    }

    [DataContract]
    internal class SdkSettingsFile
    {
        [DataMember(Name = "sdk")]
        public SdkSettings Sdk { get; set; }
    }

    [DataContract]
    internal class Link
    {
        [DataMember(Name = "href")]
        public string Href { get; set; }
    }

    [DataContract]
    internal class Links
    {
        [DataMember(Name = "self", EmitDefaultValue = false)]
        public Link Self { get; set; }

        [DataMember(Name = "organization", EmitDefaultValue = false)]
        public Link Organization { get; set; }
    }

    [DataContract]
    internal class OrganizationReply
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "pipeline")]
        public string Pipeline { get; set; }

        [DataMember(Name = "_links")]
        public Links Links { get; set; }

        [DataMember(Name = "settings")]
        public OrganizationSettingsReply Settings { get; set; }
    }

    [DataContract]
    internal class OrganizationSettingsReply
    {
        [DataMember(Name = "analyticsCollectionEnabled")]
        public bool AnalyticsCollectionEnabled { get; set; }

        [DataMember(Name = "bugReportingEnabled")]
        public bool BugReportingEnabled { get; set; }
    }

    /// <summary>
    /// An RSA JSON web key.
    /// </summary>
    [DataContract]
    internal class Jwk
    {
        [DataMember(Name = "kty", EmitDefaultValue = false)]
        public string Type { get; set; }

        [DataMember(Name = "alg", EmitDefaultValue = false)]
        public string Algorithm { get; set; }

        [DataMember(Name = "kid", EmitDefaultValue = false)]
        public string KeyId { get; set; }

        [DataMember(Name = "use", EmitDefaultValue = false)]
        public string Use { get; set; }

        /// <summary>
        /// Only the RSA members are kept; the EC members (crv, x, y) that JSON web keys also define
        /// are dropped when such a key is read here.
        /// </summary>
        [DataMember(Name = "n", EmitDefaultValue = false)]
        public string Modulus { get; set; }

        [DataMember(Name = "e", EmitDefaultValue = false)]
        public string Exponent { get; set; }
    }

    [DataContract]
    internal class KeysReply
    {
        [DataMember(Name = "keys")]
        public Jwk[] Keys { get; set; }
    }

    [DataContract]
    internal class AuthenticatorReply
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "key")]
        public string Key { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "settings")]
        public AuthenticatorSettingsReply Settings { get; set; }

        [DataMember(Name = "_embedded")]
        public AuthenticatorEmbedded Embedded { get; set; }

        [DataMember(Name = "_links")]
        public Links Links { get; set; }
    }

    [DataContract]
    internal class AuthenticatorSettingsReply
    {
        [DataMember(Name = "appInstanceId")]
        public string AppInstanceId { get; set; }

        [DataMember(Name = "userVerification")]
        public string UserVerification { get; set; }
    }

    [DataContract]
    internal class AuthenticatorEmbedded
    {
        [DataMember(Name = "methods")]
        public Method[] Methods { get; set; }
    }

    /// <summary>
    /// An authenticator method: in metadata with its settings, in enrollments with its id and keys.
    /// </summary>
    [DataContract]
    internal class Method
    {
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public string Id { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "status", EmitDefaultValue = false)]
        public string Status { get; set; }

        [DataMember(Name = "settings", EmitDefaultValue = false)]
        public MethodSettings Settings { get; set; }

        [DataMember(Name = "keys", EmitDefaultValue = false)]
        public MethodKeys Keys { get; set; }
    }

    [DataContract]
    internal class MethodSettings
    {
        [DataMember(Name = "algorithms")]
        public string[] Algorithms { get; set; }
    }

    [DataContract]
    internal class MethodKeys
    {
        [DataMember(Name = "proofOfPossession", EmitDefaultValue = false)]
        public Jwk ProofOfPossession { get; set; }

        [DataMember(Name = "userVerification", EmitDefaultValue = false)]
        public Jwk UserVerification { get; set; }

        [DataMember(Name = "userVerificationBioOrPin", EmitDefaultValue = false)]
        public Jwk UserVerificationBioOrPin { get; set; }
    }

    [DataContract]
    internal class Device
    {
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public string Id { get; set; }

        [DataMember(Name = "displayName", EmitDefaultValue = false)]
        public string DisplayName { get; set; }

        [DataMember(Name = "clientInstanceId", EmitDefaultValue = false)]
        public string ClientInstanceId { get; set; }

        [DataMember(Name = "clientInstanceKey", EmitDefaultValue = false)]
        public Jwk ClientInstanceKey { get; set; }

        [DataMember(Name = "deviceAttestation", EmitDefaultValue = false)]
        public DeviceAttestation Attestation { get; set; }

        [DataMember(Name = "_links", EmitDefaultValue = false)]
        public Links Links { get; set; }
    }

    [DataContract]
    internal class DeviceAttestation
    {
        [DataMember(Name = "deviceKeyAttestation", EmitDefaultValue = false)]
        public string DeviceKeyAttestation { get; set; }
    }

    /// <summary>
    /// The body of POST /idp/authenticators and of PUT on an enrollment's link.
    /// </summary>
    [DataContract]
    internal class EnrollmentRequest
    {
        [DataMember(Name = "authenticatorId")]
        public string AuthenticatorId { get; set; }

        [DataMember(Name = "key")]
        public string Key { get; set; }

        [DataMember(Name = "device")]
        public Device Device { get; set; }

        [DataMember(Name = "methods")]
        public Method[] Methods { get; set; }
    }

    [DataContract]
    internal class EnrollmentReply
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "authenticatorId")]
        public string AuthenticatorId { get; set; }

        [DataMember(Name = "device")]
        public Device Device { get; set; }

        [DataMember(Name = "user")]
        public UserReply User { get; set; }

        [DataMember(Name = "methods")]
        public Method[] Methods { get; set; }

        [DataMember(Name = "_links")]
        public Links Links { get; set; }
    }

    [DataContract]
    internal class UserReply
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "preferred_username")]
        public string Login { get; set; }
    }

    [DataContract]
    internal class BootstrappingReply
    {
        [DataMember(Name = "transactionHandle")]
        public string TransactionHandle { get; set; }

        [DataMember(Name = "authenticatorId")]
        public string AuthenticatorId { get; set; }
    }

    [DataContract]
    internal class OtdtReply
    {
        [DataMember(Name = "otdt")]
        public string Otdt { get; set; }
    }

    /// <summary>
    /// What a browser posts to the device's loopback server, and what the SDK posts back to the
    /// verification URI.
    /// </summary>
    [DataContract]
    internal class ChallengeMessage
    {
        [DataMember(Name = "challengeRequest", EmitDefaultValue = false)]
        public string ChallengeRequest { get; set; }

        [DataMember(Name = "method", EmitDefaultValue = false)]
        public string Method { get; set; }

        [DataMember(Name = "challengeResponse", EmitDefaultValue = false)]
        public string ChallengeResponse { get; set; }
    }

    [DataContract]
    internal class ApiErrorReply
    {
        [DataMember(Name = "errorCode")]
        public string ErrorCode { get; set; }

        [DataMember(Name = "errorSummary")]
        public string ErrorSummary { get; set; }
    }

    [DataContract]
    internal class JwtHeader
    {
        [DataMember(Name = "alg", EmitDefaultValue = false)]
        public string Algorithm { get; set; }

        [DataMember(Name = "typ", EmitDefaultValue = false)]
        public string Type { get; set; }

        [DataMember(Name = "kid", EmitDefaultValue = false)]
        public string KeyId { get; set; }
    }

    /// <summary>
    /// The claims of the tokens the org mints (device challenges) and reads (device key tokens and
    /// challenge responses).
    /// </summary>
    [DataContract]
    internal class JwtClaims
    {
        [DataMember(Name = "jti", EmitDefaultValue = false)]
        public string Id { get; set; }

        [DataMember(Name = "iss", EmitDefaultValue = false)]
        public string Issuer { get; set; }

        [DataMember(Name = "aud", EmitDefaultValue = false)]
        public string Audience { get; set; }

        [DataMember(Name = "sub", EmitDefaultValue = false)]
        public string Subject { get; set; }

        [DataMember(Name = "iat", EmitDefaultValue = false)]
        public long IssuedAt { get; set; }

        [DataMember(Name = "nbf", EmitDefaultValue = false)]
        public long NotBefore { get; set; }

        [DataMember(Name = "exp", EmitDefaultValue = false)]
        public long Expires { get; set; }

        [DataMember(Name = "orgId", EmitDefaultValue = false)]
        public string OrgId { get; set; }

        [DataMember(Name = "transactionId", EmitDefaultValue = false)]
        public string TransactionId { get; set; }

        [DataMember(Name = "tx", EmitDefaultValue = false)]
        public string Tx { get; set; }

        [DataMember(Name = "nonce", EmitDefaultValue = false)]
        public string Nonce { get; set; }

        [DataMember(Name = "verificationUri", EmitDefaultValue = false)]
        public string VerificationUri { get; set; }

        [DataMember(Name = "method", EmitDefaultValue = false)]
        public string Method { get; set; }

        [DataMember(Name = "signals", EmitDefaultValue = false)]
        public string[] Signals { get; set; }

        [DataMember(Name = "keyTypes", EmitDefaultValue = false)]
        public string[] KeyTypes { get; set; }

        [DataMember(Name = "userId", EmitDefaultValue = false)]
        public string UserId { get; set; }

        [DataMember(Name = "loginHint", EmitDefaultValue = false)]
        public string LoginHint { get; set; }

        [DataMember(Name = "userMediation", EmitDefaultValue = false)]
        public string UserMediation { get; set; }

        [DataMember(Name = "userVerification", EmitDefaultValue = false)]
        public string UserVerification { get; set; }

        [DataMember(Name = "appInstanceName", EmitDefaultValue = false)]
        public string AppInstanceName { get; set; }

        [DataMember(Name = "methodEnrollmentId", EmitDefaultValue = false)]
        public string MethodEnrollmentId { get; set; }

        [DataMember(Name = "keyType", EmitDefaultValue = false)]
        public string KeyType { get; set; }
    }
}
