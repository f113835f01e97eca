using System;
using System.Diagnostics;

namespace Okta.Devices.SDK.Telemetry
{
    /// <summary>
    /// Telemetry context used to track operations, scenarios, events and errors.
    /// </summary>
    public interface ITelemetryContext : ILogger, IDisposable
    {
        /// <summary>
        /// Start tracking an operation.
        /// </summary>
        /// <param name="operationName">Operation name</param>
        /// <returns>Tracked operation</returns>
        ITrackedOperation StartOperation(string operationName);

        /// <summary>
        /// Start tracking a timed operation.
        /// </summary>
        /// <param name="operationName">Operation name</param>
        /// <param name="startTimer">Whether to start the timer right away</param>
        /// <returns>Tracked operation</returns>
        ITrackedOperation StartTimedOperation(string operationName, bool startTimer = true);

        /// <summary>
        /// Start tracking a timed operation using the supplied stopwatch.
        /// </summary>
        /// <param name="operationName">Operation name</param>
        /// <param name="stopwatch">Stopwatch to time the operation</param>
        /// <returns>Tracked operation</returns>
        ITrackedOperation StartTimedOperation(string operationName, Stopwatch stopwatch);

        /// <summary>
        /// Start tracking a scenario.
        /// </summary>
        /// <param name="scenarioName">Scenario name</param>
        /// <returns>Tracked scenario</returns>
        ITrackedOperation StartScenario(string scenarioName);

        /// <summary>
        /// Start tracking a scenario using the supplied stopwatch.
        /// </summary>
        /// <param name="scenarioName">Scenario name</param>
        /// <param name="stopwatch">Stopwatch to time the scenario</param>
        /// <returns>Tracked scenario</returns>
        ITrackedOperation StartScenario(string scenarioName, Stopwatch stopwatch);

        /// <summary>
        /// Track an event.
        /// </summary>
        /// <param name="name">Event name</param>
        /// <param name="eventData">Event data</param>
        void TrackEvent(string name, params (string key, object value)[] eventData);

        /// <summary>
        /// Report an error.
        /// </summary>
        /// <param name="errorMessage">Error message</param>
        /// <param name="tuples">Event data</param>
        void ReportError(string errorMessage, params (string key, object value)[] tuples);

        /// <summary>
        /// Report an error with its exception.
        /// </summary>
        /// <param name="message">Error message</param>
        /// <param name="ex">Exception</param>
        /// <param name="eventData">Event data</param>
        void ReportError(string message, Exception ex, params (string key, object value)[] eventData);

        /// <summary>
        /// Add data to the current operation.
        /// </summary>
        /// <param name="operationData">Operation data</param>
        void AddOperationData(params (string key, object value)[] operationData);

        /// <summary>
        /// Add data to the current scenario.
        /// </summary>
        /// <param name="scenarioData">Scenario data</param>
        void AddScenarioData(params (string key, object value)[] scenarioData);

        /// <summary>
        /// Get the scenario data for the key or add the supplied value.
        /// </summary>
        /// <param name="key">Data key</param>
        /// <param name="newValue">Value to add when the key is not present</param>
        /// <returns>Scenario data value</returns>
        object GetOrAddScenarioData(string key, object newValue);
    }
}
