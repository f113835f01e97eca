/*
 * Splits outgoing byte arrays into numbered chunks sent over an inner IChannel, and rebuilds
 * incoming chunks into whole messages, with an acknowledgement exchanged for every data chunk.
 * Write builds all chunks up front, each with a three-byte header (version, index, total count),
 * then sends them one at a time and waits for each acknowledgement. Read waits until the last
 * missing chunk of a message arrives. Both start StartReadingFromChannelAsync, a background loop
 * that reads the inner channel and completes the shared read or write TaskCompletionSource: data
 * chunks go through ReadPacket, which stores and acknowledges them, while acknowledgement chunks
 * complete the write. Timers fault the pending source with TimeoutException, and Dispose cancels
 * any source still pending.
 */
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
namespace Okta.Devices.SDK.Communication
{
    /// <summary>
    /// One instance carries at most one Read and one Write at a time; the ThreadSafeBool flags turn
    /// overlapping calls into logged no-ops.
    /// </summary>
    public class ChunkingChannel : IChannel, IDisposable
    {
        /// <summary>
        /// First byte of the two-byte acknowledgement packet [AcknowledgeByte, chunk index]. The
        /// read loop tells acknowledgements from data chunks by this first byte, so it must differ
        /// from the data version byte.
        /// </summary>
        public const byte AcknowledgeByte = 0x11;
        /// <summary>
        /// With the three header bytes this leaves 17 payload bytes per chunk.
        /// </summary>
        public const uint DefaultChunkSize = 20;
        /// <summary>
        /// Retries per chunk after a timeout, so with 1 a chunk is sent at most twice: the first
        /// timeout leaves numRetries at 0, which is below 1, so the chunk is resent; a second
        /// timeout finds 1 &gt;= 1 and rethrows.
        /// </summary>
        public const int DefaultNumberOfRetries = 1;
        /// <summary>
        /// Time allowed for each chunk attempt, from just before the inner write until its
        /// acknowledgement arrives.
        /// </summary>
        public static TimeSpan DefaultWriteTimeout { get; } = TimeSpan.FromSeconds(1);
        /// <summary>
        /// A negative value, so the constructor creates no read timer and Read waits until data, an
        /// error or Dispose ends it.
        /// </summary>
        public static TimeSpan DefaultReadTimeout { get; } = TimeSpan.FromMilliseconds(-1);
        /// <summary>
        /// Header layout: version byte, zero-based chunk index, total chunk count.
        /// </summary>
        private readonly uint headerSize = 3;
        private readonly ILogger logger;
        private readonly IChannel channel;
        private readonly uint chunkSize;
        /// <summary>
        /// Replaced at the start of each Read; completed by ReadPacket, by the read loop on a bad
        /// chunk, by the read timer, or canceled by Cleanup.
        /// </summary>
        private TaskCompletionSource<byte[]> readTaskCompletionSource = new TaskCompletionSource<byte[]>();
        /// <summary>
        /// Replaced for every chunk attempt in Write; its result is the chunk index echoed back in
        /// the acknowledgement.
        /// </summary>
        private TaskCompletionSource<int> writeTaskCompletionSource = new TaskCompletionSource<int>();
        /// <summary>
        /// Both timers are null when their timeout is not positive, and AutoReset is false, so each
        /// Start fires at most once.
        /// </summary>
        private Timer readTimeoutTimer;
        private Timer writeTimeoutTimer;
        /// <summary>
        /// Chunk slots of the message being rebuilt, indexed by chunk index and sized from the
        /// first chunk's count; null between messages.
        /// </summary>
        private byte[][] currentRead;
        private bool disposedValue;
        /// <summary>
        /// Resends allowed for a single chunk; the counter is reset after every acknowledged chunk.
        /// </summary>
        private int maxNumWriteRetries;

        /// <summary>
        /// Token sources of the running read loops, each keyed by a fresh Guid, added when a loop
        /// starts and removed in the matching finally block.
        /// </summary>
        private ConcurrentDictionary<Guid, CancellationTokenSource> readCancellationTokenSources = new ConcurrentDictionary<Guid, CancellationTokenSource>();

        private ThreadSafeBool reading;
        private ThreadSafeBool readingDataPacket;
        private ThreadSafeBool writing;

        /// <summary>
        /// chunkSize is expected to exceed the three header bytes, as PayloadSize subtracts them in
        /// unsigned arithmetic.
        /// </summary>
        public ChunkingChannel(
            ILogger logger,
            IChannel channel,
            uint chunkSize,
            TimeSpan writeTimeout,
            TimeSpan readTimeout,
            int maxNumberOfWriteRetries
        )
        {
            this.logger = logger;
            this.channel = channel;
            this.chunkSize = chunkSize;
            this.maxNumWriteRetries = maxNumberOfWriteRetries;
            // Zero or negative timeouts leave the timer null, and every later Start and Stop uses
            // ?. to skip it.
            if (readTimeout.TotalMilliseconds > 0)
            {
                this.readTimeoutTimer = new Timer(readTimeout.TotalMilliseconds)
                {
                    AutoReset = false
                };

                this.readTimeoutTimer.Elapsed += this.ReadTimeoutTimer_Elapsed;
            }

            if (writeTimeout.TotalMilliseconds > 0)
            {
                this.writeTimeoutTimer = new Timer(writeTimeout.TotalMilliseconds)
                {
                    AutoReset = false
                };

                this.writeTimeoutTimer.Elapsed += this.WriteTimeoutTimer_Elapsed;
            }
        }

        /// <summary>
        /// Payload bytes per chunk, e.g. 20 - 3 = 17 with the default chunk size.
        /// </summary>
        private uint PayloadSize => this.chunkSize - this.headerSize;

        /// <summary>
        /// Returns null at once if a read is already running; otherwise starts a read loop and
        /// returns the whole message once every chunk is in. The cancellationToken argument is not
        /// passed on; the loop gets its own token instead.
        /// </summary>
        public async Task<byte[]> Read(CancellationToken cancellationToken)
        {
            if (this.reading)
            {
                this.logger.WriteWarningEx("Read() was called while operation was already running.");
                return null;
            }

            reading = true;

            this.logger.WriteDebugEx("Entering method.");

            // A fresh source must exist before the loop starts, so that the loop and timer
            // complete this call's source rather than the previous one.
            this.readTaskCompletionSource = new TaskCompletionSource<byte[]>();

            // Started before the loop, so the timeout covers the whole message, not a single
            // chunk.
            this.readTimeoutTimer?.Start();

            var readCancellationTokenSource = new CancellationTokenSource();
            var readCancellationTokenSourceId = Guid.NewGuid();
            if (!this.readCancellationTokenSources.TryAdd(readCancellationTokenSourceId, readCancellationTokenSource))
            {
                OktaAuthenticator.Logger.WriteWarningEx("Failed to add value to concurrent dictionary.");
            }

            // Not awaited; the loop reports back only through readTaskCompletionSource, and it
            // keeps reading data chunks until this call cancels it.
            this.StartReadingFromChannelAsync(readCancellationTokenSource.Token);

            byte[] returnValue = null;

            try
            {

                this.logger.WriteDebugEx("Waiting on readTaskCompletionSource.Task.");
                // Throws if the source was faulted (TimeoutException, InvalidDataException) or
                // canceled by Dispose; returnValue then stays null.
                returnValue = await this.readTaskCompletionSource.Task.ConfigureAwait(false);
                this.logger.WriteDebugEx("readTaskCompletionSource.Task returned value.");
            }
            finally
            {
                this.logger.WriteDebugEx("Cancelling readCancellationTokenSource.");
                // Stops the background loop; its token also goes to the inner channel's Read, so a
                // read still pending there can end early.
                readCancellationTokenSource.Cancel();
                if (!this.readCancellationTokenSources.TryRemove(readCancellationTokenSourceId, out var cts))
                {
                    OktaAuthenticator.Logger.WriteWarningEx("Failed to remove value from concurrent dictionary.");
                }
                cts?.Dispose();
                readCancellationTokenSource?.Dispose();
                // Stopped so a late timer event cannot fault the source of a later Read.
                this.readTimeoutTimer?.Stop();
                // After a failed or timed-out read, the partial chunks are dropped so the next
                // Read starts a new message instead of mixing old slots in.
                if (returnValue == null)
                {
                    this.currentRead = null;
                }
                reading = false;
            }

            this.logger.WriteDebugEx("Exiting method.");

            return returnValue;
        }

        /// <summary>
        /// Splits data into chunks, sends them in order, and waits for each one's acknowledgement
        /// before the next. A timeout resends the same chunk up to the retry limit. A wrong
        /// acknowledgement index or an invalid chunk ends the write with an exception.
        /// </summary>
        public async Task Write(byte[] data)
        {
            if (this.writing)
            {
                this.logger.WriteWarningEx("Write() was called while operation was already running.");
                return;
            }

            writing = true;

            this.logger.WriteDebugEx("Entering method.");

            // writing is reset before throwing so a later Write is not refused as overlapping.
            if (data == null)
            {
                this.logger.WriteErrorEx("Paramater data is null.");
                writing = false;
                throw new ArgumentNullException(nameof(data));
            }

            this.logger.WriteDebugEx("Dividing data into chunks.");
            var chunks = new List<byte[]>();
            // Rounds up, e.g. 40 bytes with a 17-byte payload gives ceiling(2.35) = 3 chunks.
            // Empty data gives 0 chunks, so nothing is sent. The count is stored in one header
            // byte, so Convert.ToByte throws OverflowException above 255 chunks, which is 4335
            // bytes at the default size.
            var numChunks = Convert.ToUInt32(Math.Ceiling(Convert.ToDouble(data.Length) / Convert.ToDouble(this.PayloadSize)));
            for (var c = 0; c < numChunks; c++)
            {
                //Add packet header
                var chunk = new byte[] { (byte)DataChunkVersion.OneZero, Convert.ToByte(c), Convert.ToByte(numChunks) };
                // Byte range of chunk c: for the 40-byte example, chunk 2 takes start 34 and end
                // min(40, 51) = 40, so the last chunk is shorter.
                var start = Convert.ToUInt32(this.PayloadSize * c);
                var end = Convert.ToUInt32(Math.Min(data.Length, Convert.ToInt32(this.PayloadSize * (c + 1))));
                for (uint p = start; p < end; p++)
                {
                    // Append builds a new array for each byte, so a chunk grows one byte at a
                    // time.
                    chunk = chunk.Append(data[p]).ToArray();
                }

                chunks.Add(chunk);
            }

            var chunkIndex = 0;
            var numRetries = 0;
            // Leaves when every chunk is acknowledged; a timeout past the limit leaves by
            // rethrowing inside the loop.
            while (chunkIndex < chunks.Count && numRetries <= this.maxNumWriteRetries)
            {
                this.logger.WriteDebugEx($"Initializing write TaskCompletionSource. Thread id: {Thread.CurrentThread.ManagedThreadId}.");
                // Each attempt awaits its own source, so a result or fault left by the previous
                // attempt cannot end this one.
                this.writeTaskCompletionSource = new TaskCompletionSource<int>();
                // Started before the inner write, so the timeout counts the write and the wait for
                // the acknowledgement together.
                this.writeTimeoutTimer?.Start();

                var chunkData = chunks[chunkIndex];

                this.logger.WriteInfoEx($"Writing data chunk {chunkIndex + 1} of {chunks.Count} to internal channel. NumRetries: {numRetries}.");
                await this.channel.Write(chunkData).ConfigureAwait(false);

                var readCancellationTokenSource = new CancellationTokenSource();
                var readCancellationTokenSourceId = Guid.NewGuid();
                if (!this.readCancellationTokenSources.TryAdd(readCancellationTokenSourceId, readCancellationTokenSource))
                {
                    OktaAuthenticator.Logger.WriteWarningEx("Failed to add value to concurrent dictionary.");
                }
                // The loop started here ends after the first non-data chunk, normally this chunk's
                // acknowledgement.
                this.StartReadingFromChannelAsync(readCancellationTokenSource.Token);

                var wasWriteSuccessful = false;
                try
                {
                    this.logger.WriteDebugEx("Awaiting writeTaskCompletionSource.Task.");
                    var ackChunkIndex = await this.writeTaskCompletionSource.Task.ConfigureAwait(false);
                    // The acknowledgement byte must echo the index just sent; a mismatch is not
                    // retried but ends the write through the general catch below.
                    if (ackChunkIndex != chunkIndex)
                    {
                        var ex = new InvalidDataException($"Received acknowledgment message for data chunk with index {ackChunkIndex}. Expecting index {chunkIndex}.");
                        this.logger.WriteErrorEx(ex.Message);
                        throw ex;
                    }

                    wasWriteSuccessful = true;
                    this.logger.WriteDebugEx("writeTaskCompletionSource.Task returned data.");
                }
                catch (TimeoutException)
                {
                    //Ignore this exception and go back to the top of the while loop
                    if (numRetries >= this.maxNumWriteRetries)
                    {
                        // Reached only when the last allowed attempt times out; earlier timeouts
                        // fall through with wasWriteSuccessful false so the loop resends the same
                        // chunk.
                        this.logger.WriteErrorEx("Exceeded max number of allowed write retries.");
                        writing = false;
                        throw;
                    }
                }
                catch (Exception)
                {
                    // Failures other than a timeout, such as an invalid chunk or a wrong index,
                    // are not retried.
                    writing = false;
                    throw;
                }
                finally
                {
                    this.logger.WriteDebugEx("Cancelling readCancellationTokenSource.");
                    // Ends this attempt's read loop before the next attempt starts its own.
                    readCancellationTokenSource.Cancel();
                    if (!this.readCancellationTokenSources.TryRemove(readCancellationTokenSourceId, out var cts))
                    {
                        OktaAuthenticator.Logger.WriteWarningEx("Failed to remove value from concurrent dictionary.");
                    }
                    cts?.Dispose();
                    readCancellationTokenSource?.Dispose();
                    // Stopping here means the next attempt's Start begins a full interval.
                    this.writeTimeoutTimer?.Stop();
                }

                if (wasWriteSuccessful)
                {
                    chunkIndex++;
                    //Since the transmission of this chunk succeeded, we can reset the number of transmission retries
                    //so that we get the maximum number of retries for the next chunk.
                    numRetries = 0;
                }
                else
                {
                    this.logger.WriteInfoEx("Retrying internl write to channel.");
                    // The same chunkIndex is sent again on the next pass.
                    numRetries++;
                }
            }

            this.logger.WriteDebugEx("Exiting method.");
            // Reached only after every chunk is acknowledged, or at once for empty data.
            writing = false;
        }

        #region Private Methods

        /// <summary>
        /// Starts a thread-pool loop and returns at once without awaiting it. The loop reads chunks
        /// from the inner channel until its token is canceled or a non-data chunk arrives, and it
        /// reports results and errors only through the two TaskCompletionSources.
        /// </summary>
        private void StartReadingFromChannelAsync(CancellationToken cancellationToken)
        {
            this.logger.WriteDebugEx("Entering method.");
            Task.Run(async () =>
            {
                this.logger.WriteDebugEx("Task.Run() started execution.");
                while (!cancellationToken.IsCancellationRequested)
                {
                    this.logger.WriteInfoEx("Reading from internal channel.");
                    // The same token is passed on, so canceling can end a read still pending in
                    // the inner channel.
                    var chunk = await this.channel.Read(cancellationToken).ConfigureAwait(false);

                    // Data read after cancellation is dropped, so it cannot complete a source that
                    // now belongs to a newer Read or write attempt.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        if (chunk != null)
                        {
                            this.logger.WriteWarningEx("Read() operation cancelled after data was read from internal channel.");
                        }
                        break;
                    }

                    if (cancellationToken.IsCancellationRequested == false)
                    {
                        // A null or empty chunk faults both sources, since the loop cannot tell
                        // which side it was meant for; the source that has already completed
                        // refuses and is only logged.
                        if (chunk == null || chunk.Length < 1)
                        {
                            var exMessage = ChunkingChannelError.InvalidChunkReceived.ToString();
                            this.logger.WriteErrorEx("Received invalid data chunk. Null or improper length.");
                            this.logger.WriteDebugEx("Setting exception on both read and write task completion sources.");

                            var readSetException = this.readTaskCompletionSource.TrySetException(new InvalidDataException(exMessage));
                            if (!readSetException)
                            {
                                this.HandleTaskCompletionSourceError(TaskCompletionSourceOperation.SetException, isReadTaskCompletionSource: true);
                            }

                            var writeSetException = this.writeTaskCompletionSource.TrySetException(new InvalidDataException(exMessage));
                            if (!writeSetException)
                            {
                                this.HandleTaskCompletionSourceError(TaskCompletionSourceOperation.SetException, isReadTaskCompletionSource: false);
                            }

                            break;
                        }
                    }

                    
                    this.logger.WriteInfoEx("Determining protocol version and data chunk type.");
                    // The first byte tells a versioned data chunk from an acknowledgement.
                    switch (chunk[0])
                    {
                        case (byte)(DataChunkVersion.OneZero):
                            this.logger.WriteDebugEx("Received regular data packet.");
                            // Awaited, so chunks are stored and acknowledged one at a time in
                            // arrival order.
                            await this.ReadPacket(chunk, cancellationToken).ConfigureAwait(false);
                            break;

                        case (ChunkingChannel.AcknowledgeByte):
                            if (chunk.Length != 2)
                            {
                                this.logger.WriteErrorEx("Received invalid acknowledge data chunk. Size invalid.");
                                this.logger.WriteDebugEx("Setting exception on writeTaskCompletionSource.");

                                var setException = this.writeTaskCompletionSource.TrySetException(new InvalidDataException(ChunkingChannelError.InvalidChunkReceived.ToString()));
                                if (!setException)
                                {
                                    this.HandleTaskCompletionSourceError(TaskCompletionSourceOperation.SetException, isReadTaskCompletionSource: false);
                                }
                            }

                            this.logger.WriteInfoEx($"Received acknowledge message for data chunk {chunk[1]}.");
                            this.logger.WriteDebugEx("Setting writeTaskCompletionSource result.");

                            // The index in the second byte becomes the write result, which Write
                            // compares with the index it sent.
                            var setResult = this.writeTaskCompletionSource.TrySetResult(chunk[1]);
                            if (!setResult)
                            {
                                this.HandleTaskCompletionSourceError(TaskCompletionSourceOperation.SetResult, isReadTaskCompletionSource: false);
                            }

                            break;

                        default:
                            // A chunk read just as the token was canceled is ignored rather than
                            // reported as an invalid version.
                            if (cancellationToken.IsCancellationRequested)
                            {
                                break;
                            }

                            this.logger.WriteErrorEx("Received data chunk with invalid version.");
                            this.logger.WriteDebugEx("Setting exception on both read and write task completion sources.");

                            // An unknown first byte faults both sources, as with an empty chunk.
                            var readException = this.readTaskCompletionSource.TrySetException(new InvalidDataException(ChunkingChannelError.InvalidVersion.ToString()));
                            if (!readException)
                            {
                                this.HandleTaskCompletionSourceError(TaskCompletionSourceOperation.SetException, isReadTaskCompletionSource: true);
                            }

                            var writeException = this.writeTaskCompletionSource.TrySetException(new InvalidDataException(ChunkingChannelError.InvalidVersion.ToString()));
                            if (!writeException)
                            {
                                this.HandleTaskCompletionSourceError(TaskCompletionSourceOperation.SetException, isReadTaskCompletionSource: false);
                            }

                            break;
                    }

                    // Only data chunks keep the loop running; an acknowledgement or a rejected
                    // chunk ends it, so one loop serves one write attempt or one multi-chunk read.
                    if (chunk[0] != (byte)DataChunkVersion.OneZero)
                    {
                        break;
                    }
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    this.logger.WriteDebugEx("Cancellation token was cancelled.");
                }

                this.logger.WriteDebugEx("Task.Run() finished execution.");
            }).ConfigureAwait(false);
            
            this.logger.WriteDebugEx("Exiting method.");
        }

        /// <summary>
        /// Checks one data chunk's header, copies its payload into currentRead, acknowledges it,
        /// and completes the read once every slot is filled. Invalid headers fault only the read
        /// source, and the loop keeps reading.
        /// </summary>
        private async Task ReadPacket(byte[] chunk, CancellationToken cancellationToken)
        {
            // Guards against overlapping calls on the shared currentRead; a chunk arriving during
            // one is dropped with a warning.
            if (this.readingDataPacket)
            {
                this.logger.WriteWarningEx("ReadPacket() was called while operation was already running.");
                return;
            }

            readingDataPacket = true;

            this.logger.WriteDebugEx("Entering method.");

            // Stays empty until the last chunk arrives; only a non-empty value completes the read
            // below.
            var returnValue = Array.Empty<byte>();
            if (cancellationToken.IsCancellationRequested == false)
            {
                // A chunk of header bytes only is rejected, so every stored payload has at least
                // one byte, which the filled-slot count below relies on.
                if (cancellationToken.IsCancellationRequested == false && chunk.Length <= this.headerSize)
                {
                    this.logger.WriteErrorEx("Received invalid data chunk. Header size invalid.");
                    this.logger.WriteDebugEx("Setting exception on readTaskCompletionSource.");

                    var readSetException = this.readTaskCompletionSource.TrySetException(new InvalidDataException(ChunkingChannelError.InvalidChunkReceived.ToString()));
                    if (!readSetException)
                    {
                        this.HandleTaskCompletionSourceError(TaskCompletionSourceOperation.SetException, isReadTaskCompletionSource: true);
                    }
                }
                else if (chunk[1] >= chunk[2] || (this.currentRead != null && this.currentRead.Length > 0 && chunk[1] >= this.currentRead.Length))
                {
                    // The index must be below the count in its own header and, while a message is
                    // in progress, below the slot count set by its first chunk; e.g. index 3 with
                    // count 3 is rejected.
                    this.logger.WriteErrorEx("Received invalid data chunk. Chunk index out of range.");
                    this.logger.WriteDebugEx("Setting exception on readTaskCompletionSource.");

                    var readSetException = this.readTaskCompletionSource.TrySetException(new InvalidDataException(ChunkingChannelError.InvalidChunkReceived.ToString()));
                    if (!readSetException)
                    {
                        this.HandleTaskCompletionSourceError(TaskCompletionSourceOperation.SetException, isReadTaskCompletionSource: true);
                    }
                }
                else
                {
                    var index = chunk[1];
                    var count = chunk[2];

                    this.logger.WriteInfoEx($"Received data chunk {index + 1} of {count}.");

                    // Payload only; the three header bytes are skipped.
                    var data = new byte[chunk.Length - this.headerSize];
                    var isCopyComplete = true;
                    for (uint p = this.headerSize; p < chunk.Length; p++)
                    {
                        // A cancel during the copy drops this chunk without storing or
                        // acknowledging it.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            isCopyComplete = false;
                            break;
                        }
                        data[p - this.headerSize] = chunk[p];
                    }

                    if (isCopyComplete)
                    {
                        // The first chunk of a message sizes the slot array from its count; later
                        // chunks' counts are not compared with it.
                        if (this.currentRead == null || this.currentRead.Length < 1)
                        {
                            this.currentRead = new byte[count][];
                        }
                        // A repeated index overwrites its slot, so duplicates do not inflate the
                        // filled count.
                        this.currentRead[index] = data;


                        if (cancellationToken.IsCancellationRequested)
                        {
                            this.currentRead = null;
                        }
                        else
                        {
                            try
                            {
                                // Each chunk is acknowledged before the completion check, so the
                                // sender can send the next one. On failure the guard is cleared
                                // before rethrowing so later chunks are not refused.
                                await this.SendAcknowledgement(index).ConfigureAwait(false);
                            }
                            catch (Exception)
                            {
                                readingDataPacket = false;
                                throw;
                            }

                            if (cancellationToken.IsCancellationRequested)
                            {
                                // If the cancellation occurred while we were sending acknowledgement
                                // we need to make sure that we don't leave the currentRead set to non-null as otherwise it will cause issues
                                this.currentRead = null;
                            }
                            else
                            {
                                // Counts filled slots, e.g. after chunks 0 and 2 of a 3-chunk
                                // message it finds 2 < 3 and keeps waiting.
                                var numReadChunks = this.currentRead.Count(b => b != null && b.Length != 0);
                                if (numReadChunks < count)
                                {
                                    this.logger.WriteDebugEx($"Waiting for remaining {count - numReadChunks} of {count} total chunks");
                                }
                                else
                                {
                                    // Joins the payloads in index order, whatever order they
                                    // arrived in, and clears the slots for the next message.
                                    returnValue = this.currentRead.SelectMany(r => r).ToArray();
                                    this.currentRead = null;
                                }
                            }
                        }
                    }
                }
            }

            if (cancellationToken.IsCancellationRequested)
            {
                this.logger.WriteDebugEx("Cancellation token was cancelled.");
            }


            this.logger.WriteDebugEx("Exiting method.");
            // Cleared before the read source is completed, so the next chunk can be handled.
            readingDataPacket = false;

            if (returnValue != null && returnValue.Length > 0)
            {
                this.logger.WriteDebugEx("Received all data packets. Setting result on readTaskCompletionSource.");
                var setResult = this.readTaskCompletionSource.TrySetResult(returnValue);
                if (!setResult)
                {
                    this.HandleTaskCompletionSourceError(TaskCompletionSourceOperation.SetResult, isReadTaskCompletionSource: true);
                }
            }
        }

        /// <summary>
        /// Sends the two-byte acknowledgement [AcknowledgeByte, index] through the inner channel;
        /// the index comes from a header byte, so Convert.ToByte cannot overflow here.
        /// </summary>
        private async Task SendAcknowledgement(int index)
        {
            this.logger.WriteDebugEx("Entering method.");

            var acknowledgePacket = new byte[] { ChunkingChannel.AcknowledgeByte, Convert.ToByte(index) };

            this.logger.WriteDebugEx("Writing ack packet to internal channel.");

            await this.channel.Write(acknowledgePacket).ConfigureAwait(false);

            this.logger.WriteDebugEx("Exiting method.");
        }

        /// <summary>
        /// Runs on a timer thread and faults the current write attempt with TimeoutException, which
        /// Write treats as a reason to resend. If the attempt has already completed, the refusal is
        /// only logged.
        /// </summary>
        private void WriteTimeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.logger.WriteWarningEx("Write timeout. Setting exception on writeTaskCompletionSource.");

            var setException = this.writeTaskCompletionSource.TrySetException(new TimeoutException("The write operation timed out."));
            if (!setException)
            {
                this.HandleTaskCompletionSourceError(TaskCompletionSourceOperation.SetException, isReadTaskCompletionSource: false);
            }
        }

        /// <summary>
        /// Only logs: it builds a warning from the operation verb, which source was meant, and that
        /// source's current task status.
        /// </summary>
        private void HandleTaskCompletionSourceError(TaskCompletionSourceOperation operation, bool isReadTaskCompletionSource)
        {
            var operationString = string.Empty;
            switch (operation)
            {
                case TaskCompletionSourceOperation.SetException:
                    operationString = "set exception on";
                    break;
                case TaskCompletionSourceOperation.SetResult:
                    operationString = "set value on";
                    break;
                case TaskCompletionSourceOperation.Cancel:
                    operationString = "cancel";
                    break;
            }

            var tcsString = isReadTaskCompletionSource ? "read" : "write";
            var taskStatus = isReadTaskCompletionSource ? this.readTaskCompletionSource?.Task?.Status : this.writeTaskCompletionSource?.Task?.Status;
            OktaAuthenticator.Logger.WriteWarningEx($"Failed to {operationString} {tcsString} TaskCompletionSource. Status: {taskStatus}.");
        }

        /// <summary>
        /// Makes the awaiting Read throw TimeoutException; Read's finally then drops any partial
        /// message.
        /// </summary>
        private void ReadTimeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.logger.WriteWarningEx("Read timeout. Setting exception on readTaskCompletionSource.");

            var setException = this.readTaskCompletionSource.TrySetException(new TimeoutException("The read operation timed out."));
            if (!setException)
            {
                this.HandleTaskCompletionSourceError(TaskCompletionSourceOperation.SetException, isReadTaskCompletionSource: true);
            }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Releases the inner channel and timers and cancels pending sources; there is no
        /// finalizer, so SuppressFinalize has nothing to skip here.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(disposeOfManagedResources: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// disposedValue makes repeated calls no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposeOfManagedResources)
        {
            if (!this.disposedValue)
            {
                if (disposeOfManagedResources)
                {
                    this.Cleanup();
                }

                this.disposedValue = true;
            }
        }

        /// <summary>
        /// Disposes the inner channel if it is disposable, detaches and disposes both timers, and
        /// cancels any read or write source still pending, so an awaiting Read or Write throws
        /// TaskCanceledException.
        /// </summary>
        private void Cleanup()
        {
            this.logger.WriteDebugEx("Cleaning up resources.");

            //Dispose of the managed resources held by this object.
            var channelAsDisposable = this.channel as IDisposable;
            if (channelAsDisposable != null)
            {
                channelAsDisposable.Dispose();
            }

            // Stopped and detached before Dispose, so no timeout handler runs against sources
            // being canceled below.
            if (this.readTimeoutTimer != null)
            {
                this.readTimeoutTimer.Stop();
                this.readTimeoutTimer.Elapsed -= this.ReadTimeoutTimer_Elapsed;
                this.readTimeoutTimer.Dispose();
            }

            if (this.writeTimeoutTimer != null)
            {
                this.writeTimeoutTimer.Stop();
                this.writeTimeoutTimer.Elapsed -= this.WriteTimeoutTimer_Elapsed;
                this.writeTimeoutTimer.Dispose();
            }

            if (this.readTaskCompletionSource != null && !this.readTaskCompletionSource.Task.IsCompleted && !this.readTaskCompletionSource.Task.IsCanceled)
            {
                var isSetCanceled = this.readTaskCompletionSource?.TrySetCanceled();
                if (isSetCanceled == false)
                {
                    this.HandleTaskCompletionSourceError(TaskCompletionSourceOperation.Cancel, isReadTaskCompletionSource: true);
                }
            }

            if (this.writeTaskCompletionSource != null && !this.writeTaskCompletionSource.Task.IsCompleted && !this.writeTaskCompletionSource.Task.IsCanceled)
            {
                var isCanceled = this.writeTaskCompletionSource?.TrySetCanceled();
                if (isCanceled == false)
                {
                    this.HandleTaskCompletionSourceError(TaskCompletionSourceOperation.Cancel, isReadTaskCompletionSource: false);
                }
            }
        }

        /// <summary>
        /// Picks the verb used in HandleTaskCompletionSourceError's log message.
        /// </summary>
        private enum TaskCompletionSourceOperation
        {
            SetException,
            SetResult,
            Cancel
        }

        #endregion
    }
}
