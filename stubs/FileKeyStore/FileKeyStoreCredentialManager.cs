// Stands in for the OS key store (CNG, the TPM and Windows Hello), which is absent here: the SDK's
// ICredentialManager over RSA keys kept in files in a folder of its own. Keys are software keys;
// a user-verification key is kept the same way, and the SDK asks the application's
// ICredentialEventHandler for the user's approval before it creates or loads one.
using System;
using System.IO;
using System.Security.Cryptography;
using Okta.Devices.SDK.Credentials;
using Okta.Devices.SDK.Credentials.Internal;

namespace FileKeyStore
{
    /// <summary>
    /// Creates, loads, finds and removes RSA keys, one file per key, named by the key's id.
    /// </summary>
    public class FileKeyStoreCredentialManager : CredentialManagerBase
    {
        /// <summary>
        /// The provider name the identifiers of this store carry.
        /// </summary>
        public const string ProviderName = "FileKeyStore";

        // The SDK reads a key's kind from the first three letters of its id: software keys are
        // "SFT", software keys behind the user's verification "PNS".
        private const string SoftwareKeyPrefix = "SFT";
        private const string UserVerificationKeyPrefix = "PNS";

        private readonly string folder;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileKeyStoreCredentialManager"/> class.
        /// </summary>
        /// <param name="folder">The folder the key files are kept in; it is created when missing.</param>
        public FileKeyStoreCredentialManager(string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
        }

        /// <inheritdoc />
        public override IDeviceCredential CreateKey(CredentialCreationOptions options)
        {
            if (options.KeyType != DeviceCredentialType.Rsa)
            {
                throw new ArgumentException($"Only RSA keys are supported, unknown algorithm {options.KeyType}", nameof(options));
            }

            var prefix = options.IsUserPresenceKey ? UserVerificationKeyPrefix : SoftwareKeyPrefix;
            var id = $"{prefix}_{Guid.NewGuid().ToString("N").ToUpperInvariant()}";
            var rsa = new RSACryptoServiceProvider(options.KeySize);
            File.WriteAllText(this.GetPath(id), rsa.ToXmlString(true));
            return new FileKeyStoreCredential(id, rsa);
        }

        /// <inheritdoc />
        public override IDeviceCredential LoadKey(CredentialAccessOptions options)
        {
            var path = this.GetPath(options.Identifer.Id);
            if (!File.Exists(path))
            {
                return null;
            }

            var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(File.ReadAllText(path));
            return new FileKeyStoreCredential(options.Identifer.Id, rsa);
        }

        /// <inheritdoc />
        public override bool KeyExists(IDeviceCredentialIdentifier id)
        {
            return File.Exists(this.GetPath(id.Id));
        }

        /// <inheritdoc />
        public override bool RemoveKey(IDeviceCredentialIdentifier id)
        {
            var path = this.GetPath(id.Id);
            if (!File.Exists(path))
            {
                return false;
            }

            File.Delete(path);
            return true;
        }

        private string GetPath(string id)
        {
            // Ids are the store's own names; anything else can't name a file in the folder.
            if (string.IsNullOrEmpty(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id.Contains(".."))
            {
                throw new ArgumentException($"Not a key id of this store: {id}", nameof(id));
            }

            return Path.Combine(this.folder, id + ".xml");
        }
    }
}
