using System;
using System.Runtime.InteropServices;
using System.Threading;
using Okta.Devices.SDK;

namespace Okta.DeviceAccess.Core.Helpers
{
    /// <summary>
    /// Helpers shared by the service components.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// True when this assembly was compiled with the DEBUG symbol; no setting can change it.
        /// </summary>
#if DEBUG
        public static bool IsDebugMode => true;
#else
        public static bool IsDebugMode => false;
#endif

        /// <summary>
        /// Tells whether an exception leaves the process in a state that no handler should try to
        /// recover from, so that catch filters let it pass. A critical exception is logged when a
        /// logger is given.
        /// </summary>
        /// <param name="exception">The exception to check.</param>
        /// <param name="logger">Optional logger that records a critical exception.</param>
        /// <returns>True when the exception is critical.</returns>
        public static bool IsCritical(this Exception exception, ILogger logger = null)
        {
            var isCritical = exception is OutOfMemoryException
                || exception is StackOverflowException
                || exception is AccessViolationException
                || exception is ThreadAbortException
                || exception is SEHException;

            if (isCritical)
            {
                logger?.WriteError(nameof(Extensions), $"Critical exception: {exception}");
            }

            return isCritical;
        }
    }
}
