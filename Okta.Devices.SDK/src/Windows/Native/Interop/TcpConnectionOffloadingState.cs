namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// The offload state of a TCP connection (TCP_CONNECTION_OFFLOAD_STATE).
    /// </summary>
    public enum TcpConnectionOffloadingState
    {
        InHost = 0,
        Offloading = 1,
        Offloaded = 2,
        Uploading = 3,
    }
}
