namespace Okta.Devices.SDK
{
    /// <summary>
    /// Defines Okta SDK logging interface that wraps Okta platform specific logging mechanism.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Writes info log for the given component.
        /// </summary>
        /// <param name="component">The component that is doing the logging.</param>
        /// <param name="message">The message to write to the log.</param>
        void WriteInfo(string component, string message);

        /// <summary>
        /// Writes warning log for the given component.
        /// </summary>
        /// <param name="component">The component that is doing the logging.</param>
        /// <param name="message">The message of the log.</param>
        void WriteWarning(string component, string message);

        /// <summary>
        /// Writes error log for the given component.
        /// </summary>
        /// <param name="component">The component that is doing the logging.</param>
        /// <param name="message">The error message.</param>
        void WriteError(string component, string message);

        /// <summary>
        /// Writes debug log for the given component.
        /// </summary>
        /// <param name="component">The component that is doing the logging.</param>
        /// <param name="message">The debug message.</param>
        void WriteDebug(string component, string message);
    }
}
