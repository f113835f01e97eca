using System;

using Okta.Devices.SDK.Bindings;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Windows.Native;
using Okta.Devices.SDK.Windows.Native.Interop;

using static Okta.Devices.SDK.Windows.Native.Interop.WtsSessionLibrary;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Windows specific security specific exception.
    /// </summary>
    public class WindowsCryptographicException : OktaCryptographicException
    {
        /// <summary>
        /// Instantiate an exception for a general error.
        /// </summary>
        public WindowsCryptographicException()
            : this(message: null, hResult: (int)CryptoErrorCode.EFail)
        {
        }

        /// <summary>
        /// Construct an exception with native operation result.
        /// </summary>
        /// <param name="result">Native operation result.</param>
        public WindowsCryptographicException(NativeOperationResult result)
            : this(result?.Operation, result == null ? (int)CryptoErrorCode.EFail : result.Code)
        {
        }

        /// <summary>
        /// Instantiate an exception with message and hResult.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="hResult">HResult.</param>
        public WindowsCryptographicException(string message, int hResult)
            : this(message, hResult, innerException: null)
        {
        }

        /// <summary>
        /// Instantiate an exception with message and hResult.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="hResult">HResult.</param>
        public WindowsCryptographicException(string message, uint hResult)
            : this(message, (int)hResult)
        {
        }

        /// <summary>
        /// Instantiate an exception with message and crypto error code.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="cryptoErrorCode">Crypto error code.</param>
        public WindowsCryptographicException(string message, CryptoErrorCode cryptoErrorCode)
            : this(message, (int)cryptoErrorCode)
        {
        }

        /// <summary>
        /// Instantiate an exception with message, hResult, and inner exception.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="hResult">HResult.</param>
        /// <param name="innerException">Inner exception.</param>
        public WindowsCryptographicException(string message, int hResult, Exception innerException)
            : base(message, GetPlatformErrorCode(hResult), innerException)
        {
            // The raw code is stored after the base constructor has mapped it, so IsError compares
            // against the exact native value and not the platform category.
            HResult = hResult;
        }

        /// <summary>
        /// Check if exception hResult matches provided code.
        /// </summary>
        /// <param name="errorCode">Crypto error code.</param>
        /// <returns>True if matches.</returns>
        public bool IsError(CryptoErrorCode errorCode)
        {
            // This is an exact match on the stored code. Codes that map to the same platform
            // category are still told apart here.
            return HResult == (int)errorCode;
        }

        internal static PlatformErrorCode GetPlatformErrorCode(int hResult)
        {
            // An unlisted value still casts without error and falls through to UnknownError.
            var errorCode = (CryptoErrorCode)hResult;
            switch (errorCode)
            {
                case CryptoErrorCode.Success:
                    return PlatformErrorCode.None;

                // A cancel must map to UserCancelled, not a generic failure, so callers can treat it
                // as the user's choice.
                case CryptoErrorCode.NteUserCancelled:
                    return PlatformErrorCode.UserCancelled;

                case CryptoErrorCode.NteIncorrectPassword:
                    return PlatformErrorCode.IncorrectPassword;

                // These map to InternalError because they describe local failures, not a missing key or
                // policy.
                case CryptoErrorCode.NteFail:
                case CryptoErrorCode.EFileNotFound:
                case CryptoErrorCode.ErrorInvalidWindowHandle:
                    return PlatformErrorCode.InternalError;

                case CryptoErrorCode.ENotImpl:
                    return PlatformErrorCode.NotImplemented;

                case CryptoErrorCode.NteNoKey:
                case CryptoErrorCode.NteBadKeyset:
                    return PlatformErrorCode.KeyNotFound;

                // A silent-context failure is grouped with device-not-ready as a key that is
                // temporarily not available. In both cases the operation could not run without
                // user interaction or hardware at that moment.
                case CryptoErrorCode.NteSilentContext:
                case CryptoErrorCode.NteDeviceNotReady:
                    return PlatformErrorCode.KeyTemporarilyNotAvailable;

                case CryptoErrorCode.Timeout:
                    return PlatformErrorCode.Timeout;

                case CryptoErrorCode.Tpm20EHandle:
                    return PlatformErrorCode.TpmError;

                case CryptoErrorCode.AccessDenied:
                    // Access denied is ambiguous. Inside a remote session it is reported as
                    // RemoteSessionNotAllowed, otherwise as plain AccessDenied. A failed session
                    // query is logged as a warning instead of thrown, and the mapping continues.
                    return IsRemoteSession().CheckedWithWarning() ? PlatformErrorCode.RemoteSessionNotAllowed : PlatformErrorCode.AccessDenied;

                // These password states are grouped so that callers see one Windows password
                // policy category.
                case CryptoErrorCode.EPasswordMustChange:
                case CryptoErrorCode.ErrorPasswordExpired:
                case CryptoErrorCode.ErrorLogonFailure:
                    return PlatformErrorCode.WindowsPasswordPolicyFailed;

                // Any code not listed here keeps its raw value in HResult while reporting
                // UnknownError.
                default:
                    return PlatformErrorCode.UnknownError;
            }
        }
    }
}
