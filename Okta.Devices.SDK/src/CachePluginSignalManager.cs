namespace Okta.Devices.SDK
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.ServiceProcess;

    using Extensions;
    using Serialization;
    using Signals.Integrations;

    /// <summary>
    /// Provides base functionality for providing basic cached support for integrations managing availability checks
    /// and status updates.
    /// </summary>
    /// <seealso cref="Okta.Devices.SDK.BasePluginSignalManager" />
    public abstract class CachePluginSignalManager : BasePluginSignalManager
    {
        /// <summary>
        /// The availability cache duration.
        /// </summary>
        private const int AvailabilityCacheDurationSeconds = 600;

        /// <summary>
        /// The true if the integration was available the last time availability was checked.
        /// </summary>
        private bool cachedAvailability;

        /// <summary>
        /// The expiry time for the cached availability.
        /// </summary>
        private DateTime cacheExpiryTime;

        /// <summary>
        /// Initializes a new instance of the <see cref="CachePluginSignalManager" /> class.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        protected CachePluginSignalManager(PluginConfiguration configuration)
            : base(configuration)
        {
            // MinValue makes the first call to CheckIntegrationProviderAvailability always run the
            // checks, because no real time is earlier than it.
            this.cacheExpiryTime = DateTime.MinValue;
        }

        /// <summary>
        /// Gets or sets the cached signal.
        /// </summary>
        /// <value>
        /// The cached signal.
        /// </value>
        protected PluginSignal CachedSignal { get; set; }

        /// <summary>
        /// Checks if the integration is available on the device. This caches results for the cache duration to reduce
        /// calls to the OS.
        /// </summary>
        protected bool CheckIntegrationProviderAvailability()
        {
            // Check we have a valid cached value.
            if (this.cacheExpiryTime > DateTime.UtcNow)
            {
                // Cached value is still valid. Return result.
                return this.cachedAvailability;
            }

            // Without any availability checks the integration is considered available.
            if (this.Configuration.AvailabilityChecks == null || this.Configuration.AvailabilityChecks.Length == 0)
            {
                // This path never sets cacheExpiryTime, so with no checks configured every call
                // reaches this branch again, which is cheap because no OS call is made.
                this.cachedAvailability = true;
                return this.cachedAvailability;
            }

            // Cached value is invalid.
            this.cachedAvailability = this.Configuration.AvailabilityChecks.All(
                c =>
                    {
                        // Check availability.
                        return this.CheckAvailability(c);
                    });

            // Update cache expiry time.
            this.cacheExpiryTime = DateTime.UtcNow.AddSeconds(AvailabilityCacheDurationSeconds);

            // Return result.
            return this.cachedAvailability;
        }

        /// <summary>
        /// Checks if the process is running or not.
        /// </summary>
        /// <param name="processName">The name of the process.</param>
        /// <returns>True if the process is running, False otherwise.</returns>
        private static bool CheckProcessIsRunning(string processName)
        {
            // An unknown name gives an empty array, so a process that is not running counts as not
            // available rather than as an error.
            var processes = Process.GetProcessesByName(processName);

            // Kept as a guard so that a null result is treated like no matching process.
            if (processes == null)
            {
                return false;
            }

            return processes.Length > 0;
        }

        /// <summary>
        /// Checks if the service is running or not.
        /// </summary>
        /// <param name="serviceName">The name of the service. Use the ~ACTUAL~ service name please Windows.</param>
        /// <returns>True if the service is running, False otherwise.</returns>
        private static bool CheckServiceIsRunning(string serviceName)
        {
            // Declared outside the try so the finally block can dispose it even when the
            // constructor or the Status read throws.
            ServiceController serviceController = null;

            try
            {
                serviceController = new ServiceController(serviceName);

                OktaAuthenticator.Logger.WriteInfoEx(
                    $"Successfully queried service status for {serviceName}.");

                // Only Running counts; StartPending, Paused and the other states all report the
                // service as unavailable.
                return serviceController.Status == ServiceControllerStatus.Running;
            }
            catch (InvalidOperationException ioe)
            {
                // A service that does not exist surfaces here as InvalidOperationException and is
                // logged and treated as not running. Other exception types are not caught and
                // reach the caller.
                OktaAuthenticator.Logger.WriteInfoEx(
                    $"Failed to query service status for {serviceName} with {ioe.Message}.");

                return false;
            }
            finally
            {
                serviceController?.Dispose();
            }
        }

        /// <summary>
        /// Checks the availability type of the service or process against the <paramref name="check" />.
        /// </summary>
        /// <param name="check">The check.</param>
        /// <returns>True if available, false otherwise.</returns>
        private bool CheckAvailability(PluginConfigurationAvailabilityCheck check)
        {
            // Stays false for any check type that is not handled, so an unrecognized type always
            // fails availability.
            var isAvailable = false;

            switch (check.Type)
            {
                case PluginAvailabilityCheckType.ServiceRunning:
                    isAvailable = CheckServiceIsRunning(check.Value);
                    break;

                case PluginAvailabilityCheckType.ProcessRunning:
                    isAvailable = CheckProcessIsRunning(check.Value);
                    break;

                default:
                    isAvailable = false;
                    break;
            }

            // Because All stops at the first false, CachedSignal describes the first failing check
            // in configuration order. A later successful pass does not clear it.
            if (!isAvailable)
            {
                this.CachedSignal = PluginSignal.CreateError(
                    this.Configuration,
                    IntegrationErrorCodes.IntegrationNotAvailable,
                    $"Availability check {check.Type} for {check.Value} failed.");
            }

            return isAvailable;
        }
    }
}
