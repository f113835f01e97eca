namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// The state of a TCP connection (MIB_TCP_STATE).
    /// </summary>
    public enum TcpConnectionState
    {
        Closed = 1,
        Listen = 2,
        SynSent = 3,
        SynReceived = 4,
        Established = 5,
        FinWait1 = 6,
        FinWait2 = 7,
        CloseWait = 8,
        Closing = 9,
        LastAck = 10,
        TimeWait = 11,
        DeleteTcb = 12,
    }
}
