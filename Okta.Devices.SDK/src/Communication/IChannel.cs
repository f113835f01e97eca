using System.Threading;
using System.Threading.Tasks;

namespace Okta.Devices.SDK.Communication
{
    /// <summary>
    /// Encrypted and secure data communication channel.
    /// </summary>
    public interface IChannel
    {
        /// <summary>
        /// Write data to the stream.
        /// </summary>
        /// <param name="data">The byte data to write.</param>
        /// <returns>A task that represents the asynchronous write operation.</returns>
        Task Write(byte[] data);

        /// <summary>
        /// Reads data from a peer.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token to cancel the read.</param>
        /// <returns>A task that represents the asynchronous read operation. The result contains the data read from the peer.</returns>
        Task<byte[]> Read(CancellationToken cancellationToken);
    }
}
