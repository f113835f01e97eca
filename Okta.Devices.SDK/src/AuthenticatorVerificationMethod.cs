using Okta.Devices.SDK.Credentials;
using SQLite;
using SQLiteNetExtensions.Attributes;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Stored both as a SQLite row and as a data contract; the credential dictionary is kept in
    /// SQLite as a text blob.
    /// </summary>
    [DataContract]
    public class AuthenticatorVerificationMethod : IAuthenticatorVerificationMethod
    {
        public AuthenticatorVerificationMethod()
        {
        }

        /// <summary>
        /// Starts with an empty credential map sized for two entries.
        /// </summary>
        public AuthenticatorVerificationMethod(string id, AuthenticationMethodType method) : this(id, method, new Dictionary<VerificationCredentialType, IDeviceCredentialIdentifier>(2))
        {
        }

        public AuthenticatorVerificationMethod(string id, AuthenticationMethodType method, VerificationCredentialType type, IDeviceCredentialIdentifier credentialId) : this(id, method, new Dictionary<VerificationCredentialType, IDeviceCredentialIdentifier>() { { type, credentialId } })
        {
        }

        internal AuthenticatorVerificationMethod(string id, AuthenticationMethodType method, IDictionary<VerificationCredentialType, IDeviceCredentialIdentifier> credentials)
        {
            this.Id = id;
            this.Type = method;
            this.Credentials = credentials;
        }

        [PrimaryKey]
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "method")]
        [Column("Method")]
        public AuthenticationMethodType Type { get; set; }

        [DataMember(Name = "creds")]
        [TextBlob(nameof(SerializedCredentials))]
        public IDictionary<VerificationCredentialType, IDeviceCredentialIdentifier> Credentials { get; set; }

        public string SerializedCredentials { get; set; }

        /// <summary>
        /// Runs before member values are read, so a stored "method" value still overrides this
        /// default; only records lacking it end up as SignedNonce.
        /// </summary>
        [OnDeserializing]
        internal void OnFactorDeserializing(StreamingContext context)
        {
            // This is a stale sqlite object being deserialized, but does not have the Enum on it. As the only factor supported prior to the Enum was
            // and is SignedNonce, default to that type here so as to keep working.
            this.Type = AuthenticationMethodType.SignedNonce;
        }
    }
}
