/*
 * Adds device signals only when their names appear in the requested list, and classifies plugin
 * signal errors and lists integration names. Generator delegates run only after the name check, so
 * work for unrequested signals is skipped. allowEmpty decides whether a null result is still
 * added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Okta.Devices.SDK.Serialization;

namespace Okta.Devices.SDK.Extensions
{
    /// <summary>
    /// Extension methods to <see cref="IDeviceSignals"/>.
    /// </summary>
    internal static class DeviceSignalsExtensions
    {
        /// <summary>
        /// The caller has already computed the value; allowEmpty is true, so a requested signal
        /// with a null value is still added.
        /// </summary>
        internal static void CheckAndAddSignal(this IDeviceSignals signals, string signalName, object value, IEnumerable<string> requestedSignals)
        {
            signals.CheckAndGenerateSignal(signalName, () => value, requestedSignals, true);
        }

        /// <summary>
        /// Requested signals whose value is null are left out.
        /// </summary>
        internal static void CheckAndAddNonNullSignal(this IDeviceSignals signals, string signalName, object value, IEnumerable<string> requestedSignals)
        {
            signals.CheckAndGenerateSignal(signalName, () => value, requestedSignals, false);
        }

        internal static void CheckAndGenerateSignal(this IDeviceSignals signals, string signalName, Func<object> signalGeneration, IEnumerable<string> requestedSignals, bool allowEmpty)
        {
            if (requestedSignals.Contains(signalName))
            {
                var val = signalGeneration();
                if (allowEmpty || val != null)
                {
                    signals.AddSignal(signalName, val);
                }
            }
        }

        /// <summary>
        /// Unlike the synchronous form, allowEmpty defaults to false here; the generator is awaited
        /// without resuming on the captured context.
        /// </summary>
        internal static async Task CheckAndGenerateSignalAsync(this IDeviceSignals signals, string signalName, Func<Task<object>> signalGeneration, IEnumerable<string> requestedSignals, bool allowEmpty = false)
        {
            if (requestedSignals.Contains(signalName))
            {
                var val = await signalGeneration().ConfigureAwait(false);
                if (allowEmpty || val != null)
                {
                    signals.AddSignal(signalName, val);
                }
            }
        }

        /// <summary>
        /// A null signal counts as an error, as does any non-zero ErrorCode or non-empty Error
        /// text.
        /// </summary>
        internal static bool IsError(this IPluginSignal signal)
        {
            return signal == null
            || signal.ErrorCode != 0 || !string.IsNullOrEmpty(signal.Error);
        }

        /// <summary>
        /// A null sequence yields an empty one instead of throwing.
        /// </summary>
        internal static IEnumerable<string> GetNames(this IEnumerable<DeviceChallengeIntegration> integrations)
        {
            return integrations?.Select(i => i.Name) ?? Enumerable.Empty<string>();
        }

        /// <summary>
        /// Names are joined with commas; a null or empty list gives null through the
        /// ItemsToSingleString default.
        /// </summary>
        internal static string GetNameList(this IEnumerable<DeviceChallengeIntegration> integrations)
        {
            return integrations.GetNames().ItemsToSingleString();
        }
    }
}
