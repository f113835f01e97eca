namespace Okta.Devices.SDK
{
    /// <summary>
    /// Describes one OS release entry, as listed in IOktaVerifyConfigurations.
    /// </summary>
    public interface IOktaOsVersionInfo
    {
        /// <summary>
        /// Gets the version of the OS.
        /// </summary>
        string OsVersion { get; }

        /// <summary>
        /// Gets the display name of the OS version; e.g. 20H3
        /// </summary>
        string OsDisplayName { get; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="IOktaOsVersionInfo"/> is latest.
        /// </summary>
        bool IsLatest { get; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="IOktaOsVersionInfo"/> is preset.
        /// </summary>
        bool IsPreset { get; }
    }
}
