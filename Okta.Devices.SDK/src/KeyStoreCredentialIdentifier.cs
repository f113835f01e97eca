using System;
using System.Runtime.Serialization;

using Okta.Devices.SDK.Credentials;
using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// An object that holds information for locating and identifying device credentials
    /// managed by device key store providers.
    /// </summary>
    [DataContract]
    public class KeyStoreCredentialIdentifier : IDeviceCredentialIdentifier
    {
        /// <summary>
        /// Kept separately so that a null stored value can read back as "RSA" through KeyType.
        /// </summary>
        private string keyType;

        /// <summary>
        /// Creates an instance of the identifier.
        /// </summary>
        /// <param name="id">The identifier of the key retrieved from the <see cref="IDeviceKeyStoreProvider"/> used.</param>
        /// <param name="provider">The identifier of the <see cref="IDeviceKeyStoreProvider"/> used to generate the key.</param>
        /// <param name="isSandboxed">True if the key is bound to an Authenticator sandbox.</param>
        /// <param name="keyType">The keytype.</param>
        public KeyStoreCredentialIdentifier(string id, string provider, bool isSandboxed, string keyType)
        {
            // None of the arguments are validated; null id and provider are stored as given.
            this.Id = id;
            this.Provider = provider;
            this.IsSandboxed = isSandboxed;
            this.keyType = keyType;
        }

        /// <summary>
        /// Creates an instance of the identifier by copying the validated values from another identifier.
        /// </summary>
        /// <param name="identifier">The identifer to copy from.</param>
        public KeyStoreCredentialIdentifier(IDeviceCredentialIdentifier identifier)
        {
            identifier.EnsureNotNull(nameof(identifier));

            this.Id = identifier.Id;
            this.Provider = identifier.Provider;
            this.IsSandboxed = identifier.IsSandboxed;
            // Copies through the KeyType getter, so a null type on the source becomes "RSA" here.
            this.keyType = identifier.KeyType;
        }

        /// <inheritdoc/>
        [DataMember(Name = "id")]
        public string Id { get; set; }

        /// <inheritdoc/>
        [DataMember(Name = "provider")]
        public string Provider { get; private set; }

        /// <inheritdoc/>
        [DataMember(Name = "sndbxd")]
        public Boolean IsSandboxed { get; private set; }

        /// <inheritdoc/>
        [DataMember(Name = "typ")]
        public string KeyType
        {
            get
            {
                // A missing type defaults to "RSA", which covers serialized identifiers that have
                // no "typ" member.
                return this.keyType ?? "RSA";
            }

            set
            {
                this.keyType = value;
            }
        }
    }
}
