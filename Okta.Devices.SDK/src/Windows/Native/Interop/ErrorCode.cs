namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// Status values shared by the native libraries.
    /// </summary>
    internal static class ErrorCode
    {
        /// <summary>
        /// S_OK, ERROR_SUCCESS and STATUS_SUCCESS.
        /// </summary>
        public const int SUCCESS = 0;
    }
}
