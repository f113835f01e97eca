using System;
using System.Collections.Generic;
using System.Linq;
using Okta.Devices.SDK.Telemetry;

namespace Okta.Devices.SDK.Extensions
{
    /// <summary>
    /// Extensions to <see cref="ITelemetryContext"/> taking the SDK's telemetry keys.
    /// </summary>
    public static partial class TelemetryExtensions
    {
        /// <summary>
        /// Separator between the components of an operation path.
        /// </summary>
        private const string PathSeparator = "/";

        /// <summary>
        /// Ensures the current scenario has a correlation id.
        /// </summary>
        /// <param name="context">The telemetry context.</param>
        /// <param name="correlationId">The correlation id to use; a new one is created when null or empty.</param>
        /// <returns>The scenario's correlation id, or the given or created one when no operation is running.</returns>
        public static string EnsureCorrelationId(this ITelemetryContext context, string correlationId = null)
        {
            var newValue = string.IsNullOrEmpty(correlationId) ? Guid.NewGuid().ToString() : correlationId;

            return context.GetOrAddScenarioData(TelemetryDataKey.CorrelationId.ToString(), newValue) as string ?? newValue;
        }

        /// <summary>
        /// Adds the organization to the scenario data.
        /// </summary>
        /// <param name="context">The telemetry context.</param>
        /// <param name="orgId">The organization id.</param>
        /// <param name="orgDomain">The organization domain.</param>
        public static void AddOrganizationData(this ITelemetryContext context, string orgId, string orgDomain)
        {
            context.AddScenarioData((TelemetryDataKey.OktaOrgId, orgId), (TelemetryDataKey.OktaOrgDomain, orgDomain));
        }

        /// <summary>
        /// Adds a value to the current operation.
        /// </summary>
        /// <param name="context">The telemetry context.</param>
        /// <param name="key">The data key.</param>
        /// <param name="value">The value.</param>
        public static void AddOperationData(this ITelemetryContext context, TelemetryDataKey key, object value)
        {
            context.AddOperationData((key.ToString(), value));
        }

        /// <summary>
        /// Adds values to the current operation.
        /// </summary>
        /// <param name="context">The telemetry context.</param>
        /// <param name="data">The key and value pairs.</param>
        public static void AddOperationData(this ITelemetryContext context, params (TelemetryDataKey key, object value)[] data)
        {
            context.AddOperationData(ToStringKeys(data));
        }

        /// <summary>
        /// Adds a value to the current scenario.
        /// </summary>
        /// <param name="context">The telemetry context.</param>
        /// <param name="key">The data key.</param>
        /// <param name="value">The value.</param>
        public static void AddScenarioData(this ITelemetryContext context, TelemetryDataKey key, object value)
        {
            context.AddScenarioData(key.ToString(), value);
        }

        /// <summary>
        /// Adds values to the current scenario.
        /// </summary>
        /// <param name="context">The telemetry context.</param>
        /// <param name="data">The key and value pairs.</param>
        public static void AddScenarioData(this ITelemetryContext context, params (TelemetryDataKey key, object value)[] data)
        {
            context.AddScenarioData(ToStringKeys(data));
        }

        /// <summary>
        /// Adds a value to the current scenario.
        /// </summary>
        /// <param name="context">The telemetry context.</param>
        /// <param name="key">The data key.</param>
        /// <param name="value">The value.</param>
        public static void AddScenarioData(this ITelemetryContext context, string key, object value)
        {
            context.AddScenarioData((key, value));
        }

        /// <summary>
        /// Starts tracking a scenario.
        /// </summary>
        /// <param name="context">The telemetry context.</param>
        /// <param name="scenario">The scenario.</param>
        /// <returns>The tracked scenario.</returns>
        public static ITrackedOperation StartScenario(this ITelemetryContext context, TelemetryScenarioKey scenario)
        {
            return context.StartScenario(scenario.ToString());
        }

        /// <summary>
        /// Starts tracking an operation.
        /// </summary>
        /// <param name="context">The telemetry context.</param>
        /// <param name="operation">The operation.</param>
        /// <param name="startTimer">Whether to start the timer right away.</param>
        /// <param name="sensitive">Whether the operation's duration must not be reported; it is then tracked without a timer.</param>
        /// <returns>The tracked operation.</returns>
        public static ITrackedOperation StartTimedOperation(this ITelemetryContext context, TelemetryOperationKey operation, bool startTimer = true, bool sensitive = false)
        {
            return sensitive ? context.StartOperation(operation.ToString()) : context.StartTimedOperation(operation.ToString(), startTimer);
        }

        /// <summary>
        /// Gets the telemetry status for the outcome of an operation.
        /// </summary>
        /// <param name="errorCode">The platform error code of a failure.</param>
        /// <param name="isSuccess">Whether the operation succeeded.</param>
        /// <returns>The telemetry status.</returns>
        public static TelemetryEventStatus GetTelemetryStatus(this PlatformErrorCode errorCode, bool isSuccess)
        {
            if (isSuccess)
            {
                return TelemetryEventStatus.Success;
            }

            // The codes that BindingRequestTask turns into failure reasons get the status that
            // BindingRequestResult gives those reasons.
            switch (errorCode)
            {
                case PlatformErrorCode.UserCancelled:
                    return TelemetryEventStatus.UserCancelled;

                case PlatformErrorCode.InvalidUserInput:
                    return TelemetryEventStatus.UserError;

                case PlatformErrorCode.Timeout:
                    return TelemetryEventStatus.ClientTimeout;

                case PlatformErrorCode.NotImplemented:
                case PlatformErrorCode.NotSupported:
                    return TelemetryEventStatus.NotSupported;

                case PlatformErrorCode.KeyTemporarilyNotAvailable:
                    return TelemetryEventStatus.ClientNotReady;

                case PlatformErrorCode.KeyNotFound:
                    return TelemetryEventStatus.NoAccount;

                case PlatformErrorCode.SandboxUpdateRequiredError:
                case PlatformErrorCode.InternalError:
                case PlatformErrorCode.IntermittentInternalError:
                    return TelemetryEventStatus.ClientError;

                default:
                    return TelemetryEventStatus.UnknownError;
            }
        }

        /// <summary>
        /// Joins two sequences of data pairs, either of which may be null, into a list.
        /// </summary>
        /// <param name="first">The first sequence.</param>
        /// <param name="second">The second sequence.</param>
        /// <returns>The distinct pairs of both, first sequence first.</returns>
        public static IEnumerable<(string, object)> SafeUnion(this IEnumerable<(string, object)> first, IEnumerable<(string, object)> second)
        {
            // Copied into a list, so later additions to the source bags don't change the result.
            return (first ?? Enumerable.Empty<(string, object)>()).Union(second ?? Enumerable.Empty<(string, object)>()).ToList();
        }

        /// <summary>
        /// Appends a component to an operation path.
        /// </summary>
        /// <param name="path">The path; may be null.</param>
        /// <param name="component">The component; may be null.</param>
        /// <returns>The joined path, or whichever of the two is not empty.</returns>
        public static string AppendComponent(this string path, string component)
        {
            if (string.IsNullOrEmpty(path))
            {
                return component;
            }

            return string.IsNullOrEmpty(component) ? path : path + PathSeparator + component;
        }

        private static (string, object)[] ToStringKeys((TelemetryDataKey key, object value)[] data)
        {
            return data.Select(pair => (pair.key.ToString(), pair.value)).ToArray();
        }
    }
}
