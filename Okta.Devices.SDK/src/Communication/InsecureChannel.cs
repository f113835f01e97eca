using System;
using System.Threading;
using System.Threading.Tasks;

namespace Okta.Devices.SDK.Communication
{
    /// <summary>
    /// Passes bytes to and from the wrapped channel unchanged, adding no encryption.
    /// </summary>
    public class InsecureChannel : IChannel, IDisposable
    {
        private IChannel channel;

        /// <summary>
        /// To detect redundant calls
        /// </summary>
        private bool disposedValue;

        public InsecureChannel(IChannel channel)
        {
            this.channel = channel;
        }


        /// <summary>
        /// Reads data on the channel.
        /// </summary>
        public async Task<byte[]> Read(CancellationToken cancellationToken)
        {
            return await channel.Read(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Writes data onto the channel.
        /// </summary>
        public async Task Write(byte[] data)
        {
            await channel.Write(data).ConfigureAwait(continueOnCapturedContext: false);
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposeOfManagedResources: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposeOfManagedResources)
        {
            if (!disposedValue)
            {
                if (disposeOfManagedResources)
                {
                    Cleanup();
                }
                // Set even when managed disposal is skipped, so a later Dispose call will not
                // dispose the wrapped channel.
                disposedValue = true;
            }
        }

        /// <summary>
        /// Only a wrapped channel that implements IDisposable is disposed; otherwise this does
        /// nothing.
        /// </summary>
        private void Cleanup()
        {
            (channel as IDisposable)?.Dispose();
        }
    }
}
