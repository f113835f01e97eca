namespace Okta.Devices.SDK.Telemetry
{
    /// <summary>
    /// Keys of tracked scenarios.
    /// </summary>
    public enum TelemetryScenarioKey
    {
        /// <summary>
        /// Unknown scenario.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Account enrollment.
        /// </summary>
        AccountEnrollment,

        /// <summary>
        /// Factor enrollment.
        /// </summary>
        FactorEnrollment,

        /// <summary>
        /// Factor removal.
        /// </summary>
        FactorRemoval,

        /// <summary>
        /// Account removal.
        /// </summary>
        AccountRemoval,

        /// <summary>
        /// Authentication.
        /// </summary>
        Authentication
    }
}
