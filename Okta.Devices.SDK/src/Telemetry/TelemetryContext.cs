using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Okta.Devices.SDK.Exceptions;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Telemetry.Internal;

namespace Okta.Devices.SDK.Telemetry
{
    /// <summary>
    /// Telemetry context implementing lower level logging + tracking.
    /// </summary>
    /// <seealso cref="ITelemetryContext" />
    /// <seealso cref="ILogger" />
    internal class TelemetryContext : ITelemetryContext
    {
        /// <summary>
        /// The current operation stack. Using an async local so that every logical context gets its own stack.
        /// </summary>
        private readonly AsyncLocal<LinkedList<TelemetryOperation>> currentOperations = new AsyncLocal<LinkedList<TelemetryOperation>>();

        /// <summary>
        /// Guards the operation stacks, which child flows share with the flow that made them.
        /// </summary>
        private readonly object operationsLock = new object();

        /// <summary>
        /// The logger.
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// The telemetry event tracker.
        /// </summary>
        private readonly ITelemetryTracker tracker;

        /// <summary>
        /// The disposed flag.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="TelemetryContext" /> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="tracker">The tracker.</param>
        public TelemetryContext(ILogger logger, ITelemetryTracker tracker)
        {
            logger.EnsureNotNull(nameof(logger));
            tracker.EnsureNotNull(nameof(tracker));

            this.logger = logger;
            this.tracker = tracker;
        }

        /// <summary>
        /// Gets the current operation.
        /// </summary>
        /// <value>
        /// The current operation.
        /// </value>
        private TelemetryOperation CurrentOperation
        {
            get
            {
                lock (this.operationsLock)
                {
                    return currentOperations.Value?.Count > 0 ? currentOperations.Value.Last.Value : null;
                }
            }
        }

        /// <summary>
        /// Writes the information.
        /// </summary>
        /// <param name="component">The component.</param>
        /// <param name="message">The message.</param>
        public void WriteInfo(string component, string message)
        {
            this.logger.WriteInfo(this.GetComponent(component), message);
        }

        /// <summary>
        /// Writes the warning.
        /// </summary>
        /// <param name="component">The component.</param>
        /// <param name="message">The message.</param>
        public void WriteWarning(string component, string message)
        {
            this.logger.WriteWarning(this.GetComponent(component), message);
        }

        /// <summary>
        /// Writes the error.
        /// </summary>
        /// <param name="component">The component.</param>
        /// <param name="message">The message.</param>
        public void WriteError(string component, string message)
        {
            this.logger.WriteError(this.GetComponent(component), message);
        }

        /// <summary>
        /// Writes the debug.
        /// </summary>
        /// <param name="component">The component.</param>
        /// <param name="message">The message.</param>
        public void WriteDebug(string component, string message)
        {
            this.logger.WriteDebug(this.GetComponent(component), message);
        }

        /// <summary>
        /// Tracks the event.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="eventData">The event data.</param>
        public void TrackEvent(string name, params (string key, object value)[] eventData)
        {
            // Path and scenario data come from the innermost operation of the calling flow.
            this.tracker.TrackEvent(new TelemetryEventData(name, this.CurrentOperation?.Path, (this.CurrentOperation?.ScenarioData).SafeUnion(eventData)));
        }

        /// <summary>
        /// Reports the error.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="eventData">The event data.</param>
        public void ReportError(string message, params (string key, object value)[] eventData)
        {
            this.ReportError(message, null, eventData);
        }

        /// <summary>
        /// Reports the error.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="ex">The telemetry exception.</param>
        /// <param name="eventData">The event data.</param>
        public void ReportError(string message, Exception ex, params (string key, object value)[] eventData)
        {
            this.tracker.TrackError(new TelemetryErrorData(message, this.CurrentOperation?.Path, ex, (this.CurrentOperation?.ScenarioData).SafeUnion(eventData)));
        }

        /// <summary>
        /// Starts the operation.
        /// </summary>
        /// <param name="operationName">Name of the operation.</param>
        /// <returns>ITrackedOperation.</returns>
        public ITrackedOperation StartOperation(string operationName)
        {
            return this.StartOperation(new TelemetryOperation(operationName, this.CurrentOperation, false));
        }

        /// <summary>
        /// Starts the timed operation.
        /// </summary>
        /// <param name="operationName">Name of the operation.</param>
        /// <param name="startTimer">if set to <c>true</c> start the stop watch.</param>
        /// <returns>ITrackedOperation.</returns>
        public ITrackedOperation StartTimedOperation(string operationName, bool startTimer = true)
        {
            return this.StartTimedOperation(operationName, false, startTimer);
        }

        /// <summary>
        /// Starts the timed operation.
        /// </summary>
        /// <param name="operationName">Name of the operation.</param>
        /// <param name="stopwatch">The time operation measured externally.</param>
        /// <returns>ITrackedOperation.</returns>
        public ITrackedOperation StartTimedOperation(string operationName, Stopwatch stopwatch)
        {
            // The timer is not started here, so the duration comes from the supplied stopwatch as
            // the caller drives it.
            return this.StartTimedOperation(operationName, false, false, stopwatch);
        }

        /// <summary>
        /// Starts the scenario.
        /// </summary>
        /// <param name="scenarioName">Name of the scenario.</param>
        /// <returns>ITrackedOperation.</returns>
        public ITrackedOperation StartScenario(string scenarioName)
        {
            // Scenarios are always timed operations, with their timer started on creation.
            return this.StartTimedOperation(scenarioName, true, true);
        }

        /// <summary>
        /// Starts the scenario.
        /// </summary>
        /// <param name="scenarioName">Name of the scenario.</param>
        /// <param name="stopwatch">The time operation measured externally.</param>
        /// <returns>ITrackedOperation.</returns>
        public ITrackedOperation StartScenario(string scenarioName, Stopwatch stopwatch)
        {
            return this.StartTimedOperation(scenarioName, true, true, stopwatch);
        }

        /// <summary>
        /// Adds the operation data.
        /// </summary>
        /// <param name="data">The data.</param>
        public void AddOperationData(params (string key, object value)[] data)
        {
            // With no open operation in this flow, the data is dropped.
            this.CurrentOperation?.AddOperationData(data);
        }

        /// <summary>
        /// Adds the scenario data.
        /// </summary>
        /// <param name="data">The data.</param>
        public void AddScenarioData(params (string key, object value)[] data)
        {
            this.CurrentOperation?.AddScenarioData(data);
        }

        /// <summary>
        /// Returns the existing scenario value, or adds the new value when none exists.
        /// </summary>
        /// <param name="key">Key for adding new value if it does not exist.</param>
        /// <param name="newValue">New value that we want to add if old value doesn't exist.</param>
        /// <returns>Returns old value if exists, otherwise the new value; <c>null</c> when there is no current operation.</returns>
        public object GetOrAddScenarioData(string key, object newValue)
        {
            if (this.CurrentOperation == null)
            {
                return null;
            }

            // The element type is a value tuple, so FirstOrDefault on a missing key yields a
            // default pair whose value is null. A key stored with a null value is treated the same
            // as a missing one, and newValue is added for it.
            var scenarioDataValue = this.CurrentOperation.ScenarioData.FirstOrDefault(
                p => p.key.Equals(key, StringComparison.Ordinal)).value;

            if (scenarioDataValue != null)
            {
                return scenarioDataValue;
            }

            this.AddScenarioData(key, newValue);
            return newValue;
        }

        /// <summary>
        /// Finishes an operation.
        /// </summary>
        /// <param name="operation">The telemetry operation.</param>
        /// <param name="status">The status.</param>
        private void EndOperation(TelemetryOperation operation, TelemetryEventStatus status)
        {
            if (operation == null)
            {
                this.WriteWarningEx(string.Format("Calling end operation with null operation. Status: {0}", status));
            }

            // Remove takes this exact node, so operations may end out of order. When this flow has
            // never created a stack, the null-conditional yields null rather than false, and no
            // warning is written.
            lock (this.operationsLock)
            {
                if (this.currentOperations.Value?.Remove(operation) == false)
                {
                    this.WriteWarningEx(string.Format("Calling end operation for unknown operation. Status: {0}", status));
                }
            }

            if (operation.IsDiscarded)
            {
                this.WriteDebugEx($"Discarding operation {operation.Name}, not reporting telemetry.");
                return;
            }

            this.WriteInfo(null, $"Finished operation {operation.Name} with status {status}");

            // Only timer-backed operations created as scenarios go to TrackScenario. Plain
            // operations and timed non-scenario operations are reported as operations.
            if (operation is TelemetryOperationWithTimer timedOperation && timedOperation.IsScenario)
            {
                this.tracker.TrackScenario(operation.ToOperationData(status));
            }
            else
            {
                this.tracker.TrackOperation(operation.ToOperationData(status));
            }
        }

        /// <summary>
        /// Starts the timed operation.
        /// </summary>
        /// <param name="operationName">Name of the operation.</param>
        /// <param name="isScenario">if set to <c>true</c> this instance is scenario.</param>
        /// <param name="startTimer">if set to <c>true</c> start the stop watch.</param>
        /// <param name="watch">The timer externally.</param>
        /// <returns>ITrackedOperation.</returns>
        private ITrackedOperation StartTimedOperation(string operationName, bool isScenario, bool startTimer = true, Stopwatch watch = null)
        {
            var operation = new TelemetryOperationWithTimer(watch, operationName, isScenario, this.CurrentOperation);

            // A supplied stopwatch may already be running. InProgress keeps Start from being
            // called on it a second time.
            if (startTimer && !operation.InProgress)
            {
                operation.Start();
            }

            return this.StartOperation(operation);
        }

        /// <summary>
        /// Starts the operation.
        /// </summary>
        /// <param name="operation">The timed operation.</param>
        /// <returns>ITrackedOperation.</returns>
        private ITrackedOperation StartOperation(TelemetryOperation operation)
        {
            // An AsyncLocal value set inside a child async flow does not flow back to its caller.
            // A list created here is therefore seen only by this flow and the flows it starts
            // later. A list that already existed is shared by reference with child flows, so their
            // pushes and pops land in it too.
            lock (this.operationsLock)
            {
                if (this.currentOperations.Value == null)
                {
                    this.currentOperations.Value = new LinkedList<TelemetryOperation>();
                }

                this.currentOperations.Value.AddLast(operation);
            }

            // The handle ends the operation through EndOperation, so its removal follows the same
            // rules as an explicit end.
            return new TrackedTelemetryOperation(operation, this.EndOperation);
        }

        #region Dispose

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Each EndOperation removes the last node, so this loop ends the open
                    // operations innermost first, marks them Abandoned, and terminates once the
                    // stack is empty. Only the stack of the flow that calls Dispose is reached.
                    // Stacks in other async flows stay untouched.
                    while (this.currentOperations.Value?.Count > 0)
                    {
                        var operation = this.currentOperations.Value.Last.Value;
                        this.EndOperation(operation, TelemetryEventStatus.Abandoned);
                    }
                }

                this.disposed = true;
            }
        }

        #endregion Dispose

        /// <summary>
        /// Combines the Component with the current operation path.
        /// </summary>
        /// <param name="component">The component.</param>
        /// <returns>Combined path.</returns>
        private string GetComponent(string component)
        {
            // The parentheses stop the null-conditional from short-circuiting. AppendComponent
            // still runs when there is no current operation and the path is null.
            return (this.CurrentOperation?.Path).AppendComponent(component);
        }
    }
}
