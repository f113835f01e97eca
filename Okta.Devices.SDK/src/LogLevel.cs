namespace Okta.Devices.SDK
{
    /// <summary>
    /// Higher numbers are more verbose; a configured level lets through every message at that level
    /// or below it.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        ///  Turn off.
        /// </summary>
        None = 0,

        /// <summary>
        /// Critical.
        /// </summary>
        Critical = 10,

        /// <summary>
        /// Error only.
        /// </summary>
        Error = 20,

        /// <summary>
        /// Warning only.
        /// </summary>
        Warning = 30,

        /// <summary>
        /// Informational only.
        /// </summary>
        Info = 40,

        /// <summary>
        /// Debug.
        /// </summary>
        Debug = 50,
    }
}
