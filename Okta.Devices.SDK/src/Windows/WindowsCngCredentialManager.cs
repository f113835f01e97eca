using System;
using Okta.Devices.SDK.Authenticator;
using Okta.Devices.SDK.Credentials;
using Okta.Devices.SDK.Credentials.Internal;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Windows.Extensions;
using Okta.Devices.SDK.Windows.Native;
using Okta.Devices.SDK.Windows.Native.Interop;

namespace Okta.Devices.SDK.Windows
{
    /// <summary>
    /// The manager class for all CNG keys
    /// </summary>
    /// <seealso cref="CredentialManagerBase" />
    internal class WindowsCngCredentialManager : CredentialManagerBase
    {
        #region Member Variables

        /// <summary>
        /// Is the device configured to support hardware keys
        /// </summary>
        private static bool? isHardwareKeySupported;

        /// <summary>
        /// Is the device configured to support biometric keys (e.g. Windows Hello)
        /// </summary>
        private static bool? isBiometricKeySupported;

        /// <summary>
        /// can this instance of the device use the hardware keystore (if available)
        /// </summary>
        private readonly bool canUseHardwareKeystore;

        /// <summary>
        /// Set only in the constructor from the operation mode; see the constructor for which modes
        /// count.
        /// </summary>
        private readonly bool isVirtualDesktop;

        /// <summary>
        /// Both prefixes have the form "&lt;container id&gt;//&lt;client id&gt;//". When no sandbox
        /// is configured, the sandbox prefix is the same string as the default one.
        /// </summary>
        private string defaultContainerPrefix;
        private string sandboxContainerPrefix;

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="WindowsCngCredentialManager"/> class.
        /// </summary>
        /// <param name="appInfo">The application installation information.</param>
        public WindowsCngCredentialManager(IAuthenticatorApplication appInfo, IAuthenticatorSandbox sandbox)
        {
            // check the incoming argument
            appInfo.EnsureNotNull(nameof(appInfo));

            // create the key store access object
            RsaKeyStore = new RsaKeyStore();
            // False only for KdiVdiMode and CloudVdiMode; it gates SupportsHardwareKeys but not
            // the static CheckIsHardwareKey.
            canUseHardwareKeystore = appInfo.OperationMode is not (AuthenticatorOperationMode.KdiVdiMode or AuthenticatorOperationMode.CloudVdiMode);
            // Despite the name, CrossPlatform and Desktop modes also count as virtual desktop
            // here, so they too lose biometric keys and may not take a custom sandbox. Only the
            // two VDI modes also lose the hardware keystore.
            isVirtualDesktop = appInfo.OperationMode is (AuthenticatorOperationMode.CrossPlatform or AuthenticatorOperationMode.Desktop or AuthenticatorOperationMode.KdiVdiMode or AuthenticatorOperationMode.CloudVdiMode);

            OktaAuthenticator.Logger.WriteDebugEx($"Initializing Key Store:  VDI: {isVirtualDesktop} [{appInfo.OperationMode}].");

            // A custom sandbox is not supported in virtual desktop mode
            if (isVirtualDesktop && sandbox is not null && sandbox.GetType() != typeof(BaseAuthenticatorSandbox))
            {
                // Only a null sandbox or one whose exact runtime type is BaseAuthenticatorSandbox
                // passes; a subclass of it is rejected too.
                throw new ArgumentException($"Providing a sandbox is not supported when running in mode {appInfo.OperationMode}", nameof(sandbox));
            }

            // Must run after isVirtualDesktop is set and the sandbox check passes, because it
            // builds both container prefixes, which every key operation relies on.
            Initialize(appInfo, sandbox);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets a value indicating whether the support of hardware keys (e.g. TPM) is supported on this device.
        /// </summary>
        /// <value>
        /// The is hardware key supported.
        /// </value>
        public override bool SupportsHardwareKeys => canUseHardwareKeystore && CheckIsHardwareKeySupported();

        /// <summary>
        /// Gets a value indicating whether the support of biometric (e.g. Windows Hello) keys is supported on this device.
        /// </summary>
        /// <value>
        /// The is biometric key supported.
        /// </value>
        public override bool SupportsBiometricKeys
        {
            // The result is cached statically for the process, so a later change to Windows Hello
            // setup is not seen until restart.
            get
            {
                if (isVirtualDesktop)
                {
                    // Biometric keys are not supported in virtual desktop mode
                    return false;
                }

                // this will check if Windows Hello is configured on the machine
                isBiometricKeySupported ??= WindowsHelloCredentialManager.CheckIsWindowsHelloConfigured();
                // The cached value is never null here, because the ??= has just assigned it.
                return isBiometricKeySupported.GetValueOrDefault();
            }
        }

        /// <summary>
        /// Gets the key store.
        /// </summary>
        /// <value>
        /// The RSA key store.
        /// </value>
        public RsaKeyStore RsaKeyStore { get; private set; }

        #endregion

        #region Static Methods

        /// <summary>
        /// Extracts the which type of provider was used to store the key from the device credential id.
        /// </summary>
        /// <param name="id">The identifier.</param>
        public static KeyProviderType GetKeyProviderType(IDeviceCredentialIdentifier id)
        {
            // Parsing is case-sensitive and also accepts numeric strings, so "1" maps to whatever
            // member has that value. Any other text gives Unknown, which GetKeyProperties turns
            // into a failure.
            if (!Enum.TryParse(id.Provider, out KeyProviderType type))
            {
                return KeyProviderType.Unknown;
            }

            return type;
        }

        /// <summary>
        /// Gets a value indicating whether the provider supports hardware keys (e.g. TPM).
        /// </summary>
        /// <param name="credentialId">The credential identifier that identifies the which provider holds the key.</param>
        /// <returns>
        /// True if the provider supports hardware keys (e.g. TPM); otherwise false.
        /// </returns>
        public static bool CheckIsHardwareKey(IDeviceCredentialIdentifier credentialId)
        {
            // This uses the process-wide TPM check and ignores canUseHardwareKeystore, so a key
            // can report as hardware even in VDI modes.
            if (!CheckIsHardwareKeySupported())
            {
                OktaAuthenticator.Logger.WriteDebugEx("Hardware keys are not supported.");
                return false;
            }

            var providerType = GetKeyProviderType(credentialId);

            // pull out the provider status flags
            var providerStatus = CryptoLibrary.GetKeyProviderImplementationType(providerType.GetNativeName(), true).Checked();
            // ANDing with the TPM provider flags keeps the Hardware bit for an NGC key only if
            // both NGC and TPM report it.
            OktaAuthenticator.Logger.WriteDebugEx($"Checking if {credentialId} is a hardware key.");

            // this will check for the most common interpretation up the NGC key.  This check is put here for tracing purposes only
            if (providerType == KeyProviderType.NGC)
            {
                // any NGC instance that is hosted in the hardware provider will be classified as a 
                // hardware key. again this is just for diagnostics purposes.
                providerStatus &= CryptoLibrary.GetKeyProviderImplementationType(KeyProviderType.TPM.GetNativeName(), true).Checked();
            }

            // check if the HSM bit is on in the provider status
            return (providerStatus & KeyProviderImplementationTypes.KeyProviderTypeHardware) != 0;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Picks the provider, makes a fresh random name, and stores the key under the default or
        /// sandbox prefix according to options.IsSandboxed. Only RSA is accepted.
        /// </summary>
        public override IDeviceCredential CreateKey(CredentialCreationOptions options)
        {
            if (options.KeyType != DeviceCredentialType.Rsa)
            {
                OktaAuthenticator.Logger.WriteErrorEx($"Failed to create key with unsupported algorithm {options.KeyType}");
                throw new ArgumentException($"Only RSA keys are supported, unknown algorithm {options.KeyType}", nameof(options));
            }

            // generate a random short-name for the key
            var keyId = Guid.NewGuid();

            // get the provider to use
            var providerType = GetProviderTypeForCredentialType(options);

            // create the key id
            var keyName = ConstructKeyName(providerType, keyId, options.IsUserPresenceKey);
            // The same IsSandboxed flag must be passed to FromRsaKey below, so later lookups
            // search the same container.
            var keyPrefix = GetKeyContainerPrefix(options.IsSandboxed);

            OktaAuthenticator.Logger.WriteDebugEx(GetKeyLogLine($"Creating {options.KeySize}bit", keyName, providerType, options.IsSandboxed, keyPrefix));

            // create the key
            var key = CreateKey(providerType, keyName, keyPrefix, options.KeySize, options.UsageContext, options.IsUserPresenceKey, options.IsPinFallback);

            // return a new key
            return WindowsCngCredential.FromRsaKey(key, options.IsSandboxed);
        }

        /// <summary>
        /// Removes the key.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>True if the key could be removed, otherwise false</returns>
        public override bool RemoveKey(IDeviceCredentialIdentifier id)
        {
            // Throws ArgumentException for an unknown provider, so removing a key with a bad id
            // throws instead of returning false.
            var (keyId, providerType, keyPrefix) = GetKeyPropertiesWithCheck(id);

            OktaAuthenticator.Logger.WriteDebugEx(GetKeyLogLine("Removing", keyId, providerType, id.IsSandboxed, keyPrefix));

            return RsaKeyStore.RemoveKey(providerType, keyId, keyPrefix);
        }

        /// <summary>
        /// Determines if the stored key with the specified identifier exists.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>True if the key could be found; otherwise false.</returns>
        public override bool KeyExists(IDeviceCredentialIdentifier id)
        {
            // Like RemoveKey, this throws, rather than returning false, when the provider name
            // cannot be parsed.
            var (keyId, providerType, keyPrefix) = GetKeyPropertiesWithCheck(id);

            // find the key
            var keyExists = RsaKeyStore.KeyExists(providerType, keyId, keyPrefix);

            OktaAuthenticator.Logger.WriteDebugEx(GetKeyLogLine((keyExists ? "Successfully" : "Failed to") + " checked if", keyId, providerType, id.IsSandboxed, keyPrefix));

            return keyExists;
        }

        /// <summary>
        /// Looks in the container that matches the identifier's sandbox flag first. Only on
        /// KeyNotFound does it retry once in the other container, and a failure there is not
        /// caught.
        /// </summary>
        public override IDeviceCredential LoadKey(CredentialAccessOptions options)
        {
            RsaKeyPair key = null;

            var (keyId, providerType, keyPrefix) = GetKeyPropertiesWithCheck(options.Identifer);

            try
            {
                // load the key
                key = LoadKeyInternal(keyId, providerType, keyPrefix, options);
            }
            catch (WindowsCryptographicException ck) when (ck.ErrorCode == PlatformErrorCode.KeyNotFound)
            {
                // localappdata was changed in Windows 11, hence we need to handle this. Custom sandboxes are impacted.
                OktaAuthenticator.Logger.WriteWarningEx(GetKeyLogLine("Key not found while loading", keyId, providerType, options.Identifer.IsSandboxed, keyPrefix));

                // Dispose of the old Key
                key?.Dispose();

                // If any part of this fails, it will show up in the logs. Don't catch any exceptions.
                keyPrefix = GetKeyContainerPrefix(!options.Identifer.IsSandboxed);
                // The credential still records the original IsSandboxed flag even though the key
                // came from the other container. Telemetry below reports the mismatch.
                key = LoadKeyInternal(keyId, providerType, keyPrefix, options);

                OktaAuthenticator.Telemetry.ReportError($"Found key in wrong container: Sandboxed: {options.Identifer.IsSandboxed}, Type: {options.Identifer.IsUserPresenceKey()}", Array.Empty<(string, object)>());
            }

            return WindowsCngCredential.FromRsaKey(key, options.Identifer.IsSandboxed);
        }

        /// <summary>
        /// Get a formatted log line for key operations
        /// </summary>
        private static string GetKeyLogLine(string operation, string keyId, KeyProviderType providerType, bool sandboxed, string keyPrefix)
        {
            return $"{operation} key {keyId} from provider {providerType}|{sandboxed} and container {keyPrefix}.";
        }

        /// <summary>
        /// Does this device support hardware keys?
        /// </summary>
        private static bool CheckIsHardwareKeySupported()
        {
            // use the cached value if there is one
            if (isHardwareKeySupported != null)
            {
                // A null cache, set after an unexpected provider error, leads to a fresh query on
                // the next call, so only definite answers stay cached.
                return isHardwareKeySupported.Value;
            }

            // check if the provider is supported
            isHardwareKeySupported = CheckIsKeyProviderSupported(KeyProviderType.TPM);
            // If the query returned null, this gives false now and the query is repeated next
            // time.
            return isHardwareKeySupported.GetValueOrDefault();
        }

        /// <summary>
        /// Checks if is key provider supported.
        /// </summary>
        private static bool? CheckIsKeyProviderSupported(KeyProviderType type)
        {
            // check if the key type is supported
            int result = CryptoLibrary.CheckIsKeyProviderSupported(type.GetNativeName());

            // Zero means the provider opened successfully. A provider-not-ready error means a
            // definite no, and any other error gives null, meaning unknown.
            if (result == ErrorCode.SUCCESS)
            {
                OktaAuthenticator.Logger.WriteInfoEx($"Key provider {type} is supported on device");
                return true;
            }

            if (result.IsProviderNotReadyError())
            {
                OktaAuthenticator.Logger.WriteInfoEx($"Key provider {type} is not supported on device, error code 0x{result:X8}");
                return false;
            }

            // unknown error occurred
            OktaAuthenticator.Logger.WriteErrorEx($"Key provider {type} is not supported on device, unexpected error code 0x{result:X8} when checking");
            return null;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Gets user name for SID of the container.
        /// </summary>
        /// <returns>SID As a string.</returns>
        private static string GetContainerAccountName()
        {
            // Returns null on failure; the prefix then comes out as "//<client id>//", the same
            // for every user.
            var sidResult = AccountLibrary.GetCurrentUserSidString();
            if (sidResult.IsSuccess)
            {
                return sidResult.Result;
            }

            OktaAuthenticator.Logger.WriteWarningEx($"Failed to get container name: {sidResult.ErrorMessage}");
            return null;
        }

        /// <summary>
        /// Creates container id name using SID of the account, application id and container id.
        /// </summary>
        /// <param name="applicationId">The application id.</param>
        /// <param name="containerId">The container identifier.</param>
        /// <returns>Container identifier.</returns>
        private static string CreateContainerIdentifier(string applicationId, string containerId)
        {
            // containerId may be null, which string concatenation treats as empty.
            return containerId + "//" + applicationId + "//";
        }

        /// <summary>
        /// Creates the provider key.
        /// </summary>
        private RsaKeyPair CreateKey(KeyProviderType providerType, string keyName, string keyPrefix, int keySize, CredentialUsageContext context, bool isUserPresenceKey, bool isPinFallback)
        {
            // Silent keys go to whatever provider was chosen, TPM or Software. User-presence keys
            // go to NGC through a biometric prompt, and to any other provider through a PIN
            // prompt.
            if (!isUserPresenceKey)
            {
                return RsaKeyStore.CreateSilentKey(providerType, keyName, keyPrefix, keySize, KeyCreationFlags.None);
            }

            if (providerType == KeyProviderType.NGC)
            {
                return RsaKeyStore.CreateBiometricKey(providerType, keyName, keyPrefix, keySize, KeyCreationFlags.None, context.Message, context.WindowHandle);
            }

            // Always true at this point, so the exception below is never reached.
            if (isUserPresenceKey)
            {
                return RsaKeyStore.CreatePinProtectedKey(providerType, keyName, keyPrefix, keySize, KeyCreationFlags.None, context.Description, context.WindowHandle, context.UserVerificationPin);
            }

            var exceptionMessage = $"Unsupported key type for provider {providerType}, " + (isPinFallback ? $"userVerificationBioOrPinKey: {isPinFallback}." : $"user presence: {isUserPresenceKey}.");

            OktaAuthenticator.Logger.WriteErrorEx(exceptionMessage);
            throw new OktaCredentialException(exceptionMessage);
        }

        /// <summary>
        /// Constructs the type of the name.
        /// </summary>
        private string ConstructKeyName(KeyProviderType providerType, Guid id, bool isUserPresenceKeyOrBioOrPinKey)
        {
            // Example: a short name of "X" with Guid 0f8fad5b-d9cb-469f-a165-70867728950e gives
            // "X_0F8FAD5BD9CB469FA16570867728950E"; format N drops the hyphens.
            return $"{providerType.GetKeyShortName(isUserPresenceKeyOrBioOrPinKey)}_{id.ToString("N").ToUpper()}";
        }

        /// <summary>
        /// get the provider to use for a given key operation
        /// </summary>
        private KeyProviderType GetProviderTypeForCredentialType(CredentialCreationOptions options)
        {
            if (options.IsUserPresenceKey)
            {
                // NGC only if the caller allows biometrics and the device supports them, which is
                // never the case in virtual desktop modes; otherwise Software with a PIN.
                return options.AllowBiometrics && SupportsBiometricKeys ? KeyProviderType.NGC : KeyProviderType.Software;
            }

            // Silent keys use the TPM only when the mode allows the hardware keystore and a TPM is
            // present.
            return SupportsHardwareKeys ? KeyProviderType.TPM : KeyProviderType.Software;
        }

        /// <summary>
        /// Gets the key properties from the identifier.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>Properties for the key represented in the id.</returns>
        private (string KeyId, KeyProviderType Type, string Container)? GetKeyProperties(IDeviceCredentialIdentifier id)
        {
            // ensure that an identifier is passed in
            id.EnsureNotNull(nameof(id));

            // get the provider type
            var type = GetKeyProviderType(id);
            // Unknown also covers a null or empty provider string.
            if (type == KeyProviderType.Unknown)
            {
                // don't care about the result, if this is false then the return value will be null
                // end result will properly tell the end user key not found.
                return null;
            }

            // The prefix comes from the sandbox flag carried in the identifier, not from any
            // current state.
            return (id.Id, type, GetKeyContainerPrefix(id.IsSandboxed));
        }

        /// <summary>
        /// Gets the key properties, and validates none of them are null/empty
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>Properties for the key represented in the id.</returns>
        /// <exception cref="ArgumentException">id</exception>
        private (string KeyId, KeyProviderType Type, string Container) GetKeyPropertiesWithCheck(IDeviceCredentialIdentifier id)
        {
            var keyProperties = GetKeyProperties(id);
            if (keyProperties == null)
            {
                var errorMessage = "Unable to identify key with id " + id.Id + " and provider " + id.Provider;
                OktaAuthenticator.Logger.WriteErrorEx(errorMessage);
                throw new ArgumentException(errorMessage);
            }

            return keyProperties.Value;
        }

        /// <summary>
        /// Relies on Initialize having run; both fields may hold the same string.
        /// </summary>
        private string GetKeyContainerPrefix(bool isSandboxed)
        {
            if (!isSandboxed)
            {
                return defaultContainerPrefix;
            }

            return sandboxContainerPrefix;
        }

        private void Initialize(IAuthenticatorApplication authenticatorApplication, IAuthenticatorSandbox sandbox)
        {
            defaultContainerPrefix = CreateContainerIdentifier(authenticatorApplication.OAuthClientId, GetContainerAccountName());

            // Only a sandbox that reports IsConfigured gets its own container; a null sandbox or
            // an unconfigured one shares the default container.
            if (sandbox?.IsConfigured == true)
            {
                // If something goes wrong getting the actual users SID, we won't get assigned a container
                // which kills the whole application. Fall back to our default scenario
                string sandboxSid = null;

                // The SID is read while impersonating, and the context is disposed before the
                // prefix is built.
                using (var impersonation = sandbox.StartImpersonation())
                {
                    if (impersonation is SafeImpersonationContext impersonationContext)
                    {
                        // Checked() applies to the SID lookup result; a failure there propagates
                        // out of the constructor.
                        sandboxSid = AccountLibrary.GetSidFromImpersonationContext(impersonationContext).Checked();
                    }
                    else
                    {
                        OktaAuthenticator.Logger.WriteWarningEx("Unable to get container name directly from sandbox.");
                        // Falls back to the process user's SID, which makes the sandbox prefix
                        // equal to the default one.
                        sandboxSid = GetContainerAccountName();
                    }
                }

                sandboxContainerPrefix = CreateContainerIdentifier(authenticatorApplication.OAuthClientId, sandboxSid);
            }
            else
            {
                sandboxContainerPrefix = defaultContainerPrefix;
            }
        }

        private RsaKeyPair LoadKeyInternal(string keyId, KeyProviderType providerType, string keyPrefix, CredentialAccessOptions options)
        {
            OktaAuthenticator.Logger.WriteDebugEx(GetKeyLogLine("Loading", keyId, providerType, options.Identifer.IsSandboxed, keyPrefix));

            // The usage context is read only for user-presence keys, so silent loads may pass no
            // usage context.
            return options.Identifer.IsUserPresenceKey()
                ? RsaKeyStore.LoadUserVerificationKey(providerType, keyId, keyPrefix, options.UsageContext.Message, options.UsageContext.WindowHandle, options.UsageContext.UserVerificationPin)
                : RsaKeyStore.LoadSilentKey(providerType, keyId, keyPrefix);
        }
        #endregion
    }
}
