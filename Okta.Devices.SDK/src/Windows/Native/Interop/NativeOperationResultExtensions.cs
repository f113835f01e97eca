using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// Extensions that check native results.
    /// </summary>
    public static partial class NativeOperationResultExtensions
    {
        /// <summary>
        /// Throws a <see cref="WindowsCryptographicException"/> carrying the result's code when the
        /// operation failed.
        /// </summary>
        /// <param name="result">The result.</param>
        public static void Throw(this NativeOperationResult result)
        {
            if (result == null || !result.IsSuccess)
            {
                throw new WindowsCryptographicException(result);
            }
        }

        /// <summary>
        /// Returns the value of a successful operation, and throws for a failed one.
        /// </summary>
        /// <typeparam name="T">The type of the value.</typeparam>
        /// <param name="result">The result.</param>
        /// <returns>The value.</returns>
        public static T Checked<T>(this NativeOperationResult<T> result)
        {
            result.Throw();
            return result.Value;
        }

        /// <summary>
        /// Returns the value of the operation; a failure is logged as a warning and gives the
        /// default value.
        /// </summary>
        /// <typeparam name="T">The type of the value.</typeparam>
        /// <param name="result">The result.</param>
        /// <returns>The value, or the default value on failure.</returns>
        public static T CheckedWithWarning<T>(this NativeOperationResult<T> result)
        {
            return result.CheckSuccessWithWarning(result?.Operation) ? result.Value : default(T);
        }

        /// <summary>
        /// Returns the value of the operation without looking at its code.
        /// </summary>
        /// <typeparam name="T">The type of the value.</typeparam>
        /// <param name="result">The result.</param>
        /// <returns>The value, which is the default value after a failure.</returns>
        public static T Unchecked<T>(this NativeOperationResult<T> result)
        {
            return result == null ? default(T) : result.Value;
        }

        /// <summary>
        /// Tells whether the operation succeeded, logging a warning when it did not.
        /// </summary>
        /// <param name="result">The result.</param>
        /// <param name="description">What the operation was, for the warning.</param>
        /// <returns>True if the operation succeeded.</returns>
        public static bool CheckSuccessWithWarning(this NativeOperationResult result, string description)
        {
            if (result != null && result.IsSuccess)
            {
                return true;
            }

            OktaAuthenticator.Logger.WriteWarningEx($"Failed {description}: {result?.ErrorMessage ?? "no result"}");
            return false;
        }
    }
}
