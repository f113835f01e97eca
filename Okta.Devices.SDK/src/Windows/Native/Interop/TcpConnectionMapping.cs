/*
 * Holds one TCP connection record as a value type whose memory layout matches a native structure,
 * so it can be marshaled directly from unmanaged memory. It carries the local and remote endpoint
 * values, inbound and outbound connection and offload states, the connecting process id, a status
 * value and an image path. Equality and hashing both cover all ten properties, so two mappings
 * match only when every field agrees.
 */
using System;
using System.Runtime.InteropServices;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// Sequential layout makes the declaration order of the auto-property backing fields the native
    /// field order, so reordering or inserting properties changes the binary layout; Unicode makes
    /// ImagePath marshal as UTF-16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct TcpConnectionMapping : IEquatable<TcpConnectionMapping>
    {
        /// <summary>
        /// Internal, so code outside the assembly obtains populated instances only through
        /// marshaling or copying.
        /// </summary>
        internal TcpConnectionMapping(uint remotePort, uint remoteAddress, uint localAddress, TcpConnectionState outboundConnectionState, TcpConnectionState inboundConnectionState, TcpConnectionOffloadingState outboundConnectionOffloadState, TcpConnectionOffloadingState inboundConnectionOffloadState, uint connectingProcessId, uint status, string imagePath)
        {
            this.RemotePort = remotePort;
            this.RemoteAddress = remoteAddress;
            this.LocalAddress = localAddress;
            this.OutboundConnectionState = outboundConnectionState;
            this.InboundConnectionState = inboundConnectionState;
            this.OutboundConnectionOffloadState = outboundConnectionOffloadState;
            this.InboundConnectionOffloadState = inboundConnectionOffloadState;
            this.ConnectingProcessId = connectingProcessId;
            this.Status = status;
            this.ImagePath = imagePath;
        }

        public uint RemotePort { get; private set; }

        public uint RemoteAddress { get; private set; }

        public uint LocalAddress { get; private set; }

        public TcpConnectionState OutboundConnectionState { get; private set; }

        public TcpConnectionState InboundConnectionState { get; private set; }

        public TcpConnectionOffloadingState OutboundConnectionOffloadState { get; private set; }

        public TcpConnectionOffloadingState InboundConnectionOffloadState { get; private set; }

        public uint ConnectingProcessId { get; private set; }

        public uint Status { get; private set; }

        /// <summary>
        /// The field: target puts the attribute on the compiler-generated backing field, embedding
        /// the string inline as a fixed 261-character buffer rather than a pointer.
        /// </summary>
        [field: MarshalAs(UnmanagedType.ByValTStr, SizeConst = 261)]
        public string ImagePath { get; private set; }

        /// <summary>
        /// Works through Equals(TcpConnectionMapping); as a struct neither operand can be null.
        /// </summary>
        public static bool operator ==(TcpConnectionMapping left, TcpConnectionMapping right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(TcpConnectionMapping left, TcpConnectionMapping right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Null or any boxed value of another type falls through to false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is TcpConnectionMapping)
            {
                var connectionMapping = (TcpConnectionMapping)obj;
                return this.Equals(connectionMapping);
            }

            return false;
        }

        /// <summary>
        /// Combines the same ten properties Equals compares, keeping equal mappings on equal
        /// hashes; HashCode is seeded per process, so results should not be stored or compared
        /// across runs.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(this.Status);
            hash.Add(this.InboundConnectionState);
            hash.Add(this.OutboundConnectionState);
            hash.Add(this.ImagePath);
            hash.Add(this.ConnectingProcessId);
            hash.Add(this.InboundConnectionOffloadState);
            hash.Add(this.OutboundConnectionOffloadState);
            hash.Add(this.RemoteAddress);
            hash.Add(this.RemotePort);
            hash.Add(this.LocalAddress);
            return hash.GetHashCode();
        }

        /// <summary>
        /// ImagePath uses string ==, an ordinal comparison in which two nulls are equal.
        /// </summary>
        public bool Equals(TcpConnectionMapping other) =>
            this.Status == other.Status
            && this.InboundConnectionState == other.InboundConnectionState
            && this.OutboundConnectionState == other.OutboundConnectionState
            && this.ImagePath == other.ImagePath
            && this.ConnectingProcessId == other.ConnectingProcessId
            && this.InboundConnectionOffloadState == other.InboundConnectionOffloadState
            && this.OutboundConnectionOffloadState == other.OutboundConnectionOffloadState
            && this.RemoteAddress == other.RemoteAddress
            && this.RemotePort == other.RemotePort
            && this.LocalAddress == other.LocalAddress;
    }
}
