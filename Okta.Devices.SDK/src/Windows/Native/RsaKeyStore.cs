/*
 * Creates, opens, tests for and deletes RSA key pairs in Windows key storage providers through
 * CryptoLibrary. Each native key name is the prefix followed by the plain name, built by
 * GetFullKeyName, while each RsaKeyPair returned keeps the plain name and the provider type.
 * Creation and loading throw on failure through Checked. KeyExists and RemoveKey instead turn a
 * key-not-found code into false, log the outcome, and throw WindowsCryptographicException with the
 * code for any other failure. Biometric keys demand a window handle, while PIN-protected and user
 * verification keys accept either a handle or a preset PIN.
 */
using System;

using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Windows.Extensions;
using Okta.Devices.SDK.Windows.Native.Interop;

namespace Okta.Devices.SDK.Windows.Native
{
    internal class RsaKeyStore
    {
        internal RsaKeyPair CreateSilentKey(
            KeyProviderType type,
            string keyName,
            string keyPrefix,
            int keySize,
            KeyCreationFlags flags)
        {
            // Checked turns a failed creation into an exception, so a returned pair always holds
            // the new handle.
            var nKey = CryptoLibrary.CreateSilentKeyPair(
                type.GetNativeName(),
                GetFullKeyName(keyName, keyPrefix),
                "RSA",
                keySize,
                (int)flags,
                0x0).Checked();

            // The pair records the unprefixed name: prefix "app." with name "signing" creates the
            // native key "app.signing", but the pair says "signing".
            return new RsaKeyPair(type, keyName, nKey);
        }

        internal RsaKeyPair CreateBiometricKey(
            KeyProviderType type,
            string keyName,
            string keyPrefix,
            int keySize,
            KeyCreationFlags flags,
            string usageContext,
            IntPtr windowHandle)
        {
            // Biometric keys have no PIN fallback here, so a zero handle is rejected before any
            // native call.
            if (windowHandle == IntPtr.Zero)
            {
                throw new WindowsCryptographicException(
                    "Unable to get valid window handle for user verification key.",
                    CryptoErrorCode.ErrorInvalidWindowHandle);
            }

            // The provider is not passed to creation; type is only recorded in the returned pair.
            var nKey = CryptoLibrary.CreateBiometricKeyPair(
                GetFullKeyName(keyName, keyPrefix),
                "RSA",
                keySize,
                (int)flags,
                0x0,
                windowHandle,
                usageContext).Checked();

            return new RsaKeyPair(type, keyName, nKey);
        }

        internal RsaKeyPair CreatePinProtectedKey(
            KeyProviderType type,
            string keyName,
            string keyPrefix,
            int keySize,
            KeyCreationFlags flags,
            string keyDescription,
            IntPtr windowHandle,
            System.Security.SecureString keyPin = null)
        {
            // Either a window handle or a preset PIN is enough; the call is rejected only when
            // both are missing.
            if (windowHandle == IntPtr.Zero && keyPin == null)
            {
                throw new WindowsCryptographicException(
                    "Need valid window handle or preset passcode for pin protected key.",
                    CryptoErrorCode.ErrorInvalidWindowHandle);
            }

            var nKey = CryptoLibrary.CreatePinProtectedKeyPair(
                GetFullKeyName(keyName, keyPrefix),
                "RSA",
                keySize,
                (int)flags,
                0x0,
                windowHandle,
                keyDescription,
                keyPin).Checked();

            return new RsaKeyPair(type, keyName, nKey);
        }

        internal RsaKeyPair LoadUserVerificationKey(
            KeyProviderType type,
            string keyName,
            string keyPrefix,
            string usageContext,
            IntPtr windowHandle,
            System.Security.SecureString keyPin = null)
        {
            if (windowHandle == IntPtr.Zero && keyPin == null)
            {
                throw new WindowsCryptographicException(
                    "Need valid window handle or preset passcode for user verification key.",
                    CryptoErrorCode.ErrorInvalidWindowHandle);
            }

            SafeNCryptHandle nKey;

            // NGC keys open through OpenUserVerificationKey, which receives no PIN. Other
            // providers open as PIN-protected keys and get keyPin, which may be null when a window
            // handle was given.
            if (type == KeyProviderType.NGC)
            {
                nKey = CryptoLibrary.OpenUserVerificationKey(
                    type.GetNativeName(),
                    GetFullKeyName(keyName, keyPrefix),
                    0x0,
                    windowHandle,
                    usageContext).Checked();
            }
            else
            {
                nKey = CryptoLibrary.OpenPinProtectedKey(
                type.GetNativeName(),
                GetFullKeyName(keyName, keyPrefix),
                0x0,
                windowHandle,
                usageContext,
                keyPin).Checked();
            }

            return new RsaKeyPair(type, keyName, nKey);
        }

        internal RsaKeyPair LoadSilentKey(KeyProviderType type, string keyName, string keyPrefix)
        {
            var nKey = CryptoLibrary.OpenSilentKey(
                type.GetNativeName(), 
                GetFullKeyName(keyName, keyPrefix), 
                0x0).Checked();

            return new RsaKeyPair(type, keyName, nKey);
        }

        internal bool KeyExists(KeyProviderType type, string keyName, string keyPrefix)
        {
            var nativeProviderType = type.GetNativeName();
            var hrLoadSilentKey = (int)CryptoErrorCode.EFail;
            SafeNativeOperationResult<SafeNCryptHandle> nKey = null;

            // The open result is kept only for its code and disposed in the finally block, so the
            // key handle does not outlive the check.
            try
            {
                nKey = CryptoLibrary.OpenSilentKey(nativeProviderType, GetFullKeyName(keyName, keyPrefix), 0x0);
                hrLoadSilentKey = nKey.Code;
            }
            finally
            {
                nKey?.Dispose();
            }

            // Three outcomes: success means the key opened, a key-not-found code means the key is
            // absent, and any other code is logged and thrown with that code.
            if (hrLoadSilentKey == ErrorCode.SUCCESS)
            {
                OktaAuthenticator.Logger.WriteInfoEx($"Successfully checked key {keyName} exists in provider {nativeProviderType}.");
                return true;
            }
            else if (hrLoadSilentKey.IsKeyNotFoundError())
            {
                OktaAuthenticator.Logger.WriteInfoEx($"Successfully checked key {keyName} does not exist in provider {nativeProviderType}.");
                return false;
            }
            else
            {
                // Something else failed
                var errorMessage = $"Failed to check key with name {{0}} exists in provider {{1}} with 0x{{2:X8}}";
                // The doubled braces in the interpolated string leave {0}, {1} and {2:X8} for
                // string.Format, which prints the code as eight hex digits; for example, -1 prints
                // as 0xFFFFFFFF.
                var exceptionMessage = string.Format(errorMessage, keyName, nativeProviderType, hrLoadSilentKey);
                OktaAuthenticator.Logger.WriteErrorEx(exceptionMessage);
                throw new WindowsCryptographicException(exceptionMessage, hrLoadSilentKey);
            }
        }

        internal bool RemoveKey(KeyProviderType type, string keyName, string keyPrefix)
        {
            var nativeProviderType = type.GetNativeName();
            // Deleting a missing key is not an error: it logs a warning and returns false, so a
            // removal can be repeated without throwing.
            var hrDeleteKey = CryptoLibrary.DeletePrivateKey(nativeProviderType, GetFullKeyName(keyName, keyPrefix), 0x0);

            if (hrDeleteKey.Code == ErrorCode.SUCCESS)
            {
                OktaAuthenticator.Logger.WriteInfoEx($"Successfully deleted key {keyName} from provider {nativeProviderType}.");
                return true;
            }
            else if (hrDeleteKey.Code.IsKeyNotFoundError())
            {
                OktaAuthenticator.Logger.WriteWarningEx($"Failed to delete key {keyName} from provider {nativeProviderType} because it doesn't exist.");
                return false;
            }
            else
            {
                // Something else failed
                var errorMessage = $"Failed to delete key with name {{0}} in provider {{1}} with 0x{{2:X8}}";
                var exceptionMessage = string.Format(errorMessage, keyName, nativeProviderType, hrDeleteKey.Code);
                OktaAuthenticator.Logger.WriteErrorEx(exceptionMessage);
                throw new WindowsCryptographicException(exceptionMessage, hrDeleteKey.Code);
            }
        }

        /// <summary>
        /// Plain concatenation with no separator; a null prefix yields just the name.
        /// </summary>
        private static string GetFullKeyName(string keyName, string keyPrefix)
        {
            return keyPrefix + keyName;
        }
    }
}
