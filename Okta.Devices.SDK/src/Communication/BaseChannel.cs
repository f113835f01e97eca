/*
 * Hands byte arrays from Provide to Read callers in order, pairing each piece of data with the
 * oldest waiting reader or buffering it until a reader arrives. The shared state is two queues,
 * one of buffered data and one of pending readers' completion sources, and both methods inspect
 * and change them under one lock. As a result, a read that finds no data registers its waiter
 * before any later Provide can look for one. Write is left to subclasses. Disposing cancels
 * pending readers, drops buffered data and makes later Read or Provide calls throw.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Threading;

namespace Okta.Devices.SDK.Communication
{
    /// <summary>
    /// A generic communication channel for callback based authenticators.
    /// </summary>
    public abstract class BaseChannel : IChannel, IDisposable
    {
        [SuppressMessage(
            "StyleCop.CSharp.ReadabilityRules",
            "SA1401:FieldsMustBePrivate",
            Justification = "This is the idiomatic way for volatile variables")]
        private ThreadSafeBool isDisposed;

        /// <summary>
        /// Data provided while no reader was waiting, handed out first in, first out.
        /// </summary>
        private readonly ConcurrentQueue<byte[]> providedData = new ConcurrentQueue<byte[]>();

        /// <summary>
        /// Readers that found no data, each completed by a later Provide in arrival order.
        /// </summary>
        private readonly ConcurrentQueue<TaskCompletionSource<byte[]>> awaitingData = new ConcurrentQueue<TaskCompletionSource<byte[]>>();

        /// <summary>
        /// Makes the check of one queue and the change to the other a single step in both Read and
        /// Provide.
        /// </summary>
        private object dataLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseChannel"/> class.
        /// </summary>
        public BaseChannel()
        {
            // The logger is read from the static OktaAuthenticator.Logger once, at construction.
            this.Logger = OktaAuthenticator.Logger;
        }

        public ILogger Logger { get; }

        /// <inheritdoc/>
        public async Task<byte[]> Read(CancellationToken cancellationToken)
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(nameof(BaseChannel));
            }

            bool awaitResponse = false;
            TaskCompletionSource<byte[]> tcs = null;
            byte[] response = null;
            lock (this.dataLock)
            {
                // Checked under the lock, so an already cancelled token returns null before any
                // waiter is queued or any data is taken.
                if (cancellationToken.IsCancellationRequested)
                {
                    this.Logger.WriteDebugEx("Cancellation token cancelled. Returning null.");
                    return null;
                }

                // Provide queues data only when no reader waits, and Read queues a reader only
                // when no data is queued, both under this lock, so these methods never fill both
                // queues at once. With two buffered arrays, for example, this read takes the first
                // at once and the second stays queued.
                awaitResponse = this.providedData.Count == 0;
                if (awaitResponse)
                {
                    tcs = new TaskCompletionSource<byte[]>();
                    this.awaitingData.Enqueue(tcs);
                }
                else
                {
                    this.Logger.WriteDebugEx("Dequeueing provided data.");
                    // If the dequeue fails, response stays null and the read returns null.
                    if (!this.providedData.TryDequeue(out response))
                    {
                        OktaAuthenticator.Logger.WriteWarningEx("Failed to get value from concurrent queue.");
                    }
                }
            }

            // The wait happens after the lock is released, so Provide can take the lock and
            // complete this waiter.
            if (awaitResponse)
            {
                this.Logger.WriteDebugEx("Waiting for data to be provided.");
                byte[] result;
                // A cancellation while waiting ends the wait with no data.
                using (cancellationToken.Register(() => tcs.TrySetResult(null)))
                {
                    // Completes with the provided array, or with null when the cancellation
                    // callback sets the result first.
                    result = await tcs.Task.ConfigureAwait(false);
                }

                // Data that arrived for a cancelled read goes back through Provide, so the next
                // reader or the queue gets it and it is not lost.
                if (cancellationToken.IsCancellationRequested)
                {
                    this.Logger.WriteInfoEx("Cancellation token cancelled after getting data from task completion source. Enqueueing data and returning null.");
                    // A null here is the value the cancellation callback set, so there is nothing
                    // to hand on.
                    if (result != null)
                    {
                        this.Provide(result);
                    }

                    return null;
                }

                return result;
            }

            return response;
        }

        /// <inheritdoc/>
        public void Provide(byte[] data)
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(nameof(BaseChannel));
            }

            TaskCompletionSource<byte[]> tcs = null;
            this.Logger.WriteDebugEx("Data provided.");
            lock (this.dataLock)
            {
                // The oldest waiter is removed under the lock but completed outside it. A reader's
                // continuation can run synchronously inside TrySetResult, and this keeps it from
                // running while the lock is held.
                if (!this.awaitingData.TryDequeue(out tcs))
                {
                    this.Logger.WriteDebugEx("Enqueueing provided data.");
                    this.providedData.Enqueue(data);
                }
            }

            if (tcs != null)
            {
                this.Logger.WriteDebugEx("Sending provided data directly to caller.");

                // A reader whose wait was cancelled has already ended, so the data is provided again.
                if (!tcs.TrySetResult(data))
                {
                    OktaAuthenticator.Logger.WriteWarningEx("Failed to set TaskCompletionSource Result.");
                    this.Provide(data);
                }
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <inheritdoc/>
        public abstract Task Write(byte[] data);

        /// <summary>
        /// Disposes the object if it has not already been disposed.
        /// </summary>
        /// <param name="disposeManagedResources">Specifies whether to dispose either managed or native resources.</param>
        protected virtual void Dispose(bool disposeManagedResources)
        {
            // Only the first call does anything; repeated calls return at once.
            if (!this.isDisposed)
            {
                // Set before cleanup, so Read and Provide calls that check the flag from here on
                // throw ObjectDisposedException.
                this.isDisposed = true;
                if (disposeManagedResources)
                {
                    this.Cleanup();
                }
            }
        }

        /// <summary>
        /// Cancels each pending reader, so its awaiting Read ends with a TaskCanceledException
        /// rather than returning null. It then discards buffered data that no reader took.
        /// </summary>
        private void Cleanup()
        {
            this.Logger.WriteDebugEx("Cleaning up resources.");
            while (this.awaitingData.Count > 0)
            {
                if (!this.awaitingData.TryDequeue(out var tcs))
                {
                    OktaAuthenticator.Logger.WriteWarningEx("Failed to get value from concurrent queue.");
                }

                if (!tcs.TrySetCanceled())
                {
                    OktaAuthenticator.Logger.WriteWarningEx("Failed to set TaskCompletionSource to Cancelled.");
                }
            }

            while (this.providedData.Count > 0)
            {
                this.providedData.TryDequeue(out var _);
            }
        }
    }
}
