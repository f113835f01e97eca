namespace Okta.Devices.SDK.Communication
{
    /// <summary>
    /// Protocol version in the first byte of a data chunk sent over a <see cref="ChunkingChannel"/>.
    /// </summary>
    public enum DataChunkVersion : byte
    {
        /// <summary>
        /// Version 1.0. It differs from <see cref="ChunkingChannel.AcknowledgeByte"/>, which takes the same place in an acknowledgement.
        /// </summary>
        OneZero = 0x10,
    }
}
