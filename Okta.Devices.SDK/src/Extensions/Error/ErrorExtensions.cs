using System;
using Okta.Devices.SDK.Signals.Integrations;

namespace Okta.Devices.SDK.Extensions.Error
{
    /// <summary>
    /// Maps exceptions to the SDK's error codes.
    /// </summary>
    public static class ErrorExtensions
    {
        /// <summary>
        /// Gets the platform error code carried by a cryptographic exception, or the code matching
        /// the exception type.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <returns>The platform error code.</returns>
        public static PlatformErrorCode GetPlatformErrorCode(this Exception exception)
        {
            switch (exception)
            {
                case OktaCryptographicException cryptographicException:
                    return cryptographicException.ErrorCode;

                case TimeoutException _:
                    return PlatformErrorCode.Timeout;

                case NotImplementedException _:
                    return PlatformErrorCode.NotImplemented;

                case NotSupportedException _:
                    return PlatformErrorCode.NotSupported;

                default:
                    return PlatformErrorCode.UnknownError;
            }
        }

        /// <summary>
        /// Gets the integration error code carried by an integration exception, or the code whose
        /// HRESULT the exception has.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <returns>The integration error code; UnexpectedError when the HRESULT is not one of them.</returns>
        public static IntegrationErrorCodes GetIntegrationErrorCode(this Exception exception)
        {
            if (exception is OktaIntegrationException integrationException)
            {
                return integrationException.ErrorCode;
            }

            // The integration codes are HRESULTs, so e.g. a FileNotFoundException maps to FileNotFound.
            return Enum.IsDefined(typeof(IntegrationErrorCodes), exception.HResult)
                ? (IntegrationErrorCodes)exception.HResult
                : IntegrationErrorCodes.UnexpectedError;
        }
    }
}
