namespace Okta.Devices.SDK
{
    /// <summary>
    /// Configuration received from the service; currently it carries only the list of Windows
    /// versions.
    /// </summary>
    public interface IOktaVerifyConfigurations
    {
        /// <summary>
        /// Gets the. <see cref="IOktaOsVersionInfo"/> for Windows
        /// </summary>
        IOktaOsVersionInfo[] WindowsVersions { get; }
    }
}
