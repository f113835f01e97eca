using System;
using System.Diagnostics;
using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK.Telemetry.Internal
{
    /// <summary>
    /// An operation that implements the timer functionality for telemetry operations
    /// </summary>
    internal sealed class TelemetryOperationWithTimer : TelemetryOperation
    {
        /// <summary>
        /// Measures only the running intervals between Start and Pause, so paused time is excluded
        /// from the reported duration.
        /// </summary>
        private readonly Stopwatch stopwatch;

        public TelemetryOperationWithTimer(string name, bool isScenario, TelemetryOperation parent = null)
            : this(null, name, isScenario, parent)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TelemetryOperationWithTimer"/> class.
        /// </summary>
        /// <param name="watch">An already created stop watch</param>
        /// <param name="name">The user friendly name of the operation</param>
        /// <param name="isScenario">True if the operation is a scenario</param>
        /// <param name="parent">The parent operation that precedes this operation</param>
        public TelemetryOperationWithTimer(Stopwatch watch, string name, bool isScenario, TelemetryOperation parent = null)
            : base(name, parent, isScenario)
        {
            // A supplied stopwatch that is already running marks the operation in progress without
            // restarting it, so time measured before construction is kept.
            if (watch == null)
            {
                this.stopwatch = new Stopwatch();
            }
            else
            {
                this.stopwatch = watch;
                if (watch.IsRunning)
                {
                    base.Start();
                }
            }
        }

        /// <summary>
        /// Gets the Timespan of the duration between Start and the last Pause.
        /// </summary>
        protected override TimeSpan ElapsedTime => this.stopwatch.Elapsed;

        /// <inheritdoc />
        public override bool Start()
        {
            // The stopwatch only starts when the base state changes, so a repeated Start does not
            // count the same interval twice.
            if (base.Start())
            {
                this.stopwatch.Start();
                return true;
            }

            return false;
        }

        /// <inheritdoc />
        public override bool Pause()
        {
            // The stopwatch stops only on a real transition. End calls this path, which freezes
            // the final elapsed time.
            if (base.Pause())
            {
                this.stopwatch.Stop();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Upgrades this operation to a scenario
        /// </summary>
        /// <param name="scenarioName">The new name of the scenario</param>
        /// <returns>True, if this operation is now bring tracked as a scenario </returns>
        public bool UpgradeToScenario(string scenarioName)
        {
            // An operation created as a scenario, or already upgraded, cannot be renamed again
            // through this path.
            if (this.IsScenario)
            {
                return false;
            }
            else
            {
                // When TryUpgrade fails on a finished operation, IsScenario is set back to false
                // and the call returns false.
                this.IsScenario = this.TryUpgrade(scenarioName);
                return this.IsScenario;
            }
        }
    }
}
