/*
 * Wraps another IChannel so that every message written is encrypted with a shared key and every
 * message read is decrypted. Write encrypts through CryptoLibrary and sends the IV followed by the
 * ciphertext as one message. Read takes a message from the inner channel, splits off the leading
 * IV and decrypts the rest with the same key, tag length and chaining mode. Both ends must use the
 * same settings, since the IV length is not sent.
 */
namespace Okta.Devices.SDK.Windows.Communication
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Okta.Devices.SDK.Communication;
    using Okta.Devices.SDK.Windows.Extensions;
    using Okta.Devices.SDK.Windows.Native.Interop;
    using static Okta.Devices.SDK.Extensions.ValidationExtensions;
    using static Okta.Devices.SDK.Extensions.LoggerExtensions;

    public class SecureChannel : IChannel, IDisposable
    {
        /// <summary>
        /// Defaults are a 12-byte IV, GCM chaining and a 16-byte tag.
        /// </summary>
        public const int DefaultIVLength = 12;
        public const ChainingMode DefaultChainingMode = ChainingMode.GCM;
        public const int DefaultTagLength = 16;
        
        private readonly byte[] key;
        private readonly IChannel channel;

        private bool disposedValue;
        private readonly int ivLength;
        private readonly int tagLength;
        private readonly ChainingMode chainingMode;


        /// <summary>
        /// Key and channel are stored as given, without checks. Dispose later disposes the inner
        /// channel if it is disposable.
        /// </summary>
        public SecureChannel(byte[] key, IChannel channel, int ivLength = DefaultIVLength, int tagLength = DefaultTagLength, ChainingMode chainingMode = DefaultChainingMode)
        {
            this.key = key;
            this.channel = channel;
            this.ivLength = ivLength;
            this.tagLength = tagLength;
            this.chainingMode = chainingMode;
        }

        public async Task Write(byte[] data)
        {
            await this.channel.Write(this.Encrypt(data)).ConfigureAwait(false);
        }

        public async Task<byte[]> Read(CancellationToken cancellationToken)
        {
            var response = await this.channel.Read(cancellationToken).ConfigureAwait(false);
            return this.Decrypt(response);
        }

        #region IDisposable Support
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposeOfManagedResources)
        {
            if (!this.disposedValue)
            {
                if (disposeOfManagedResources)
                {
                    Cleanup();
                }

                this.disposedValue = true;
            }
        }
        #endregion

        private byte[] Encrypt(byte[] data)
        {
            data.EnsureNotNull(nameof(data));

            // Empty input is rejected, so no message on the wire holds only an IV.
            if (data.Length < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(data));
            }

            OktaAuthenticator.Logger.WriteDebugEx("Encrypting data.");

            (byte[] enc, byte[] iv) = CryptoLibrary.EncryptData(data, this.key, this.tagLength, this.chainingMode).Checked();

            // The IV comes from CryptoLibrary. Requiring the configured length keeps the split in
            // Decrypt at the right offset.
            if (iv.Length != this.ivLength)
            {
                throw new ArgumentOutOfRangeException(nameof(ivLength));
            }

            return iv.Concat(enc).ToArray();
        }

        private byte[] Decrypt(byte[] data)
        {
            data.EnsureNotNull(nameof(data));
            // A message must hold the IV plus at least one byte. Example: with the default 12-byte
            // IV, a 40-byte message gives bytes 0 to 11 as the IV and passes the other 28 bytes to
            // DecryptData.
            if (data.Length < this.ivLength + 1)
            {
                throw new ArgumentOutOfRangeException(nameof(data));
            }

            OktaAuthenticator.Logger.WriteDebugEx("Decrypting data.");
            var iv = data.Take(this.ivLength).ToArray();
            return CryptoLibrary.DecryptData(data.Skip(this.ivLength).ToArray(), this.key, iv, this.tagLength, this.chainingMode).Checked();
        }

        private void Cleanup()
        {
            OktaAuthenticator.Logger.WriteDebugEx("Cleaning up resources.");

            // dispose of the channel used to exchange encrypted data
            if (this.channel is IDisposable disposableChannel)
            {
                disposableChannel.Dispose();
            }
        }
    }
}
