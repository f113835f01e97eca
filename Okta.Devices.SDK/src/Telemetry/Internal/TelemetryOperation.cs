using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK.Telemetry.Internal
{
    /// <summary>
    /// Represents telemetry data for a single event in the system. This data is significantly safer than general telemetry
    /// in that it represents strictly scrubbed data safe for push to any endpoint.
    /// </summary>
    internal class TelemetryOperation
    {
        // Because this is an additive object the property bag gets cut off if you derive from it and alter it after
        // the end has been called. To solve this anything stored at the root goes by reference and the object
        // itself at the scenario level becomes it's own root. If the scenario gets transmitted with its parents keys
        // included redundant data happens.
        private readonly List<(string, object)> operationDataBag;
        /// <summary>
        /// Only a root or scenario owns this list. Plain child operations leave it null and forward
        /// scenario data to their root.
        /// </summary>
        private readonly List<(string, object)> scenarioDataBag;
        /// <summary>
        /// Points at this instance for roots and scenarios, and at the parent's root otherwise, so a
        /// grandchild shares whatever bag its parent resolved to.
        /// </summary>
        private readonly TelemetryOperation rootScenario;
        /// <summary>
        /// Set by Pause and cleared by Start, so End still ends a paused operation.
        /// </summary>
        private bool paused;

        public TelemetryOperation(string name, TelemetryOperation parent = null, bool isScenario = false)
        {
            // Name must be non-blank because it becomes a path component and the reported event
            // name.
            name.EnsureNotNullOrBlank(nameof(name));

            this.Name = name;

            // Scenarios are their own root in a sense in that they represent a completely tracked block
            // of execution. Because even the root elements of the bag are copied when we create new items
            // passing the data bag by reference and tracking the start of a scenario is the easiest
            // way to know where you should aggregate your root data before sending it out.
            if (isScenario || parent == null)
            {
                this.scenarioDataBag = new List<(string, object)>();
                this.rootScenario = this;
            }
            else
            {
                this.rootScenario = parent.rootScenario;
            }

            // Path is fixed at construction from the parent path. Renaming through an upgrade
            // changes Name but never Path.
            this.Path = (parent?.Path).AppendComponent(name);
            this.operationDataBag = new List<(string, object)>();
            this.IsScenario = isScenario;
        }

        /// <summary>
        /// Gets a value indicating whether this object is a scenario. This can be set at the time of construction, or upgraded
        /// using <see cref="TelemetryOperationWithTimer.UpgradeToScenario(string)"/> for Pausable Operations
        /// </summary>
        /// <remarks>
        /// When this instance is set to true on upgrade all the name of this object is reset, and all tags are reassigned
        /// to reflect the new type independently of the old scenario tags. The tags are copied on every new event so they'll
        /// remain up into the future. It's a responsibility of the class that receives these messages to handle reporting.
        /// </remarks>
        public bool IsScenario { get; protected set; }

        /// <summary>
        /// Gets the user friendly name of the operation
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the path of the operation, built from the parent operation's path and this operation's name
        /// </summary>
        public string Path { get; }

        /// <summary>
        /// Gets a value indicating whether or not the operation is currently running
        /// </summary>
        public bool InProgress { get; private set; }

        /// <summary>
        /// Gets a value indicating whether or not the operation is finished running
        /// </summary>
        public bool IsFinished { get; private set; }

        /// <summary>
        /// Gets a value indicating whether or not this operation is discarded and should not report telemetry data
        /// </summary>
        public bool IsDiscarded { get; private set; }

        /// <summary>
        /// Gets the all data applicable to this scenario
        /// </summary>
        /// <remarks>
        ///  Includes all scenario related data and operation data from all started operations in a flat key-value
        ///  set.
        /// </remarks>
        public IEnumerable<(string key, object value)> ScenarioData => this.rootScenario.scenarioDataBag;

        /// <summary>
        /// Gets the current elapsed time for this operation
        /// </summary>
        protected virtual TimeSpan ElapsedTime { get; }

        /// <summary>
        /// Instructs the operation to start if not already started
        /// </summary>
        /// <returns>True if the operation was started, or false if it was already in progress</returns>
        public virtual bool Start()
        {
            if (this.InProgress)
            {
                return false;
            }

            this.InProgress = true;
            this.paused = false;
            return true;
        }

        /// <summary>
        /// Instructs the operation to pause if currently running
        /// </summary>
        /// <returns>True if the operation was paused, or false if it is already completed or paused</returns>
        public virtual bool Pause()
        {
            // A paused operation is no longer InProgress, so a later Start resumes it. End relies
            // on this check, and on paused, to reject operations not started or already ended.
            if (this.IsFinished || !this.InProgress)
            {
                return false;
            }

            this.InProgress = false;
            this.paused = true;
            return true;
        }

        /// <summary>
        /// Instructs the operation to end if currently running
        /// </summary>
        /// <returns>True if the operation was ended, or false if operation has already completed or was not started</returns>
        public virtual bool End()
        {
            // End reuses Pause so the timed subclass stops its stopwatch before the operation is
            // marked finished.
            if (!this.Pause() && !this.paused)
            {
                return false;
            }

            this.paused = false;
            this.IsFinished = true;

            return true;
        }

        /// <summary>
        /// Adds data to the operation's data bag regardless of status
        /// </summary>
        /// <param name="data">The data that's safe to send to the logging mechanism</param>
        public void AddOperationData(IEnumerable<(string, object)> data)
        {
            // Operation data is only appended, so duplicate keys accumulate rather than overwrite.
            this.operationDataBag.AddRange(data);
        }

        /// <summary>
        /// Add's data to the overall scenario's data bag
        /// </summary>
        /// <param name="data">The data that's safe to send to the logging mechanism</param>
        public void AddScenarioData(IEnumerable<(string, object)> data)
        {
            if (this.scenarioDataBag != null)
            {
                this.scenarioDataBag.AddRange(data);
            }
            else
            {
                // A child has no bag of its own, so data goes to the root it was given. A child of
                // a scenario therefore writes into that scenario's bag.
                this.rootScenario.AddScenarioData(data);
            }
        }

        /// <summary>
        /// Discards this operation and it's data from telemetry tracking
        /// </summary>
        /// <returns>True if the operation was discarded, false if it had already completed</returns>
        public bool TryDiscard()
        {
            // Discarding is allowed while running or paused, but a finished operation has already
            // been reported and cannot be withdrawn.
            if (this.IsFinished)
            {
                return false;
            }

            this.IsDiscarded = true;
            return true;
        }

        /// <summary>
        /// Converts this operation to a telemetry data block
        /// </summary>
        /// <param name="status">The status the operation should have prior to being converted</param>
        /// <param name="additionalData">Additional data that should be included but isn't part of the normal operation </param>
        /// <returns>The converted telemetry operation</returns>
        public ITelemetryOperationData ToOperationData(TelemetryEventStatus status, IEnumerable<(string Name, object Value)> additionalData = null)
        {
            // Elapsed time comes from the virtual ElapsedTime, which is zero for untimed
            // operations.
            return new TelemetryOperationData(
                this.Name,
                this.Path,
                this.ElapsedTime,
                status,
                this.CreateDataBag(additionalData));
        }

        /// <summary>
        /// Called by non-timed operations to ask for an upgrade type to an scenario.
        /// </summary>
        /// <param name="name">The new name of the upgrade type</param>
        /// <returns>True if the operation was upgraded</returns>
        /// <remarks>
        /// For a pausable operation use the <see cref="TelemetryOperationWithTimer.UpgradeToScenario(string)"/>
        /// method instead
        /// </remarks>
        protected virtual bool TryUpgrade(string name)
        {
            // Only the name changes here. IsScenario is set by the caller and the scenario bag is
            // not created, so data keeps flowing to the original root.
            if (this.IsFinished)
            {
                return false;
            }

            this.Name = name;
            return true;
        }

        private IEnumerable<(string, object)> CreateDataBag(IEnumerable<(string, object)> additionalData)
        {
            // The root scenario's shared data comes first, then this operation's own data. A root
            // whose bag is null is not handled here.
            var scenarioAndOperation = this.rootScenario.scenarioDataBag.SafeUnion(this.operationDataBag);
            if (additionalData != null)
            {
                return scenarioAndOperation.SafeUnion(additionalData);
            }
            else
            {
                return scenarioAndOperation;
            }
        }
    }
}
