namespace Okta.Devices.SDK.Communication
{
    /// <summary>
    /// Enumeration of possible errors for the chunking channels.
    /// </summary>
    public enum ChunkingChannelError
    {
        /// <summary>
        /// Invalid chunk data was received.
        /// </summary>
        InvalidChunkReceived,

        /// <summary>
        /// Invalid chunk data was received when a retry was requested.
        /// </summary>
        InvalidRetryReceived,

        /// <summary>
        /// An invalid version number was received.
        /// </summary>
        InvalidVersion,
    }
}
