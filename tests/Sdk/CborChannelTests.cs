/*
 * Sends CBOR models through insecure and chunking channels over in-memory queues, checks read
 * cancellation on a channel fed by Provide, and checks that a model with unknown keys is rejected.
 * QueueChannel is the wire: built alone it hands back whatever is written to it, and built with
 * Pair each end reads what the other writes. Chunking wraps a wire in a ChunkingChannel that
 * shares this class's logger. The class runs apart from the others and sets the static
 * authenticator logger in each test's constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Okta.Devices.SDK;
using Okta.Devices.SDK.Communication;
using Okta.Devices.SDK.Communication.Cbor;
using Okta.Devices.SDK.Communication.Cbor.InvalidModels;
using Xunit;

namespace Security.Tests.Sdk
{
    /// <summary>
    /// ChunkingChannel logs through the static OktaAuthenticator.Logger, which other test classes
    /// replace, so these tests run alone.
    /// </summary>
    [CollectionDefinition(nameof(CborChannelTests), DisableParallelization = true)]
    [Collection(nameof(CborChannelTests))]
    public class CborChannelTests
    {
        private readonly InMemoryLogger logger = new InMemoryLogger(1000);

        public CborChannelTests()
        {
            // Runs before each test, because xUnit builds a new instance per test, so the static
            // logger is this test's own.
            OktaAuthenticator.Logger = this.logger;
        }

        [Fact]
        public async Task CborUserCrossesAnInsecureChannelUnchanged()
        {
            var wire = new QueueChannel();
            // The loopback wire puts the written bytes in the same queue that the read takes them
            // from.
            var channel = new InsecureChannel(wire);

            await channel.Write(new CborUser("00u1", "ann@example.com", "Ann", null));
            var read = await channel.Read<CborUser>(CancellationToken.None);

            Assert.Equal("00u1", read.Id);
            Assert.Equal("ann@example.com", read.PreferredUsername);
            Assert.Equal("Ann", read.GivenName);
            // A null family name must come back as null after serialization.
            Assert.Null(read.FamilyName);
        }

        [Fact]
        public async Task CborUserLargerThanAChunkCrossesChunkingChannelsIntact()
        {
            var (near, far) = QueueChannel.Pair();
            using var sender = new InsecureChannel(this.Chunking(near, ChunkingChannel.DefaultWriteTimeout));
            using var receiver = new InsecureChannel(this.Chunking(far, ChunkingChannel.DefaultWriteTimeout));
            var user = new CborUser("00u1", "ann.lee@example.com", "Ann", "Lee");
            // Longer than two chunks, so the model takes at least three chunks to cross.
            Assert.True(user.Serialize().Length > 2 * ChunkingChannel.DefaultChunkSize);

            // The read starts before the write is awaited, so the receiver is already taking
            // chunks. A chunking write with no reader at the far end times out, as the next test
            // shows.
            var read = receiver.Read<CborUser>(CancellationToken.None);
            await sender.Write(user);
            var received = await read;

            Assert.Equal("00u1", received.Id);
            Assert.Equal("ann.lee@example.com", received.PreferredUsername);
            Assert.Equal("Lee", received.FamilyName);
        }

        [Fact]
        public async Task ChunkThatIsNeverAcknowledgedIsRetriedOnceThenTheWriteTimesOutAndTheNextWriteIsSentAgain()
        {
            var (near, far) = QueueChannel.Pair();
            // A short 200 ms write timeout keeps the test quick; nothing ever reads the far end,
            // so no chunk is answered.
            using var sender = this.Chunking(near, TimeSpan.FromMilliseconds(200));

            var write = sender.Write(new byte[40]);
            // Bounded wait, so a write that never ends fails the test instead of hanging it.
            Assert.Same(write, await Task.WhenAny(write, Task.Delay(TimeSpan.FromSeconds(10))));

            await Assert.ThrowsAsync<TimeoutException>(() => write);
            // The far end holds two unread messages from this write, the chunk and its one retry.
            Assert.Equal(2, far.Waiting);
            await Assert.ThrowsAsync<TimeoutException>(() => sender.Write(new byte[40]));
            // The next write sends again rather than giving up at once, adding two more messages,
            // for four in all.
            Assert.Equal(4, far.Waiting);
        }

        [Fact]
        public async Task ReadCancelledWhileWaitingReturnsNullAndTheNextReadGetsTheData()
        {
            using var channel = new ProvidedChannel();
            using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));

            // Nothing has been provided yet, so this read waits until the token cancels it after
            // 100 ms.
            var read = channel.Read(cancellation.Token);
            Assert.Same(read, await Task.WhenAny(read, Task.Delay(TimeSpan.FromSeconds(10))));
            Assert.Null(await read);

            // Data given after the cancelled read must still reach the next read and not be lost.
            channel.Provide(new byte[] { 7 });
            var next = channel.Read(CancellationToken.None);
            Assert.Same(next, await Task.WhenAny(next, Task.Delay(TimeSpan.FromSeconds(10))));
            Assert.Equal(new byte[] { 7 }, await next);
        }

        [Fact]
        public void ModelWithUnknownKeysIsRejected()
        {
            var bytes = new CborUserWithInvalidKeys("00u1", "ann@example.com", "Ann", "Lee").Serialize();

            // ThrowsAny passes for any exception type the deserializer raises.
            Assert.ThrowsAny<Exception>(() => bytes.Deserialize<CborUser>());
        }

        private ChunkingChannel Chunking(IChannel wire, TimeSpan writeTimeout) =>
            new ChunkingChannel(this.logger, wire, ChunkingChannel.DefaultChunkSize, writeTimeout, ChunkingChannel.DefaultReadTimeout, ChunkingChannel.DefaultNumberOfRetries);

        /// <summary>
        /// A channel whose data comes through Provide, as a callback based authenticator's does.
        /// </summary>
        private sealed class ProvidedChannel : BaseChannel
        {
            /// <summary>
            /// Writes are dropped; only Provide supplies data to read.
            /// </summary>
            public override Task Write(byte[] data) => Task.CompletedTask;
        }

        /// <summary>
        /// A wire that gives back what is written to it, or, made as a pair, gives one end what the
        /// other end writes.
        /// </summary>
        private sealed class QueueChannel : IChannel
        {
            private readonly BlockingCollection<byte[]> inbox;
            private readonly BlockingCollection<byte[]> outbox;

            public QueueChannel()
            {
                // Both fields point at one collection, which makes the wire a loopback.
                this.inbox = this.outbox = new BlockingCollection<byte[]>();
            }

            private QueueChannel(BlockingCollection<byte[]> inbox, BlockingCollection<byte[]> outbox)
            {
                this.inbox = inbox;
                this.outbox = outbox;
            }

            /// <summary>
            /// Messages written to this end that no one has read yet; in a pair, this is what the
            /// other end has sent.
            /// </summary>
            public int Waiting => this.inbox.Count;

            public static (QueueChannel, QueueChannel) Pair()
            {
                var one = new BlockingCollection<byte[]>();
                var other = new BlockingCollection<byte[]>();
                // Each end's inbox is the other end's outbox, so the two queues cross.
                return (new QueueChannel(one, other), new QueueChannel(other, one));
            }

            /// <summary>
            /// Take blocks the calling thread until a message arrives, and only then is a completed
            /// task returned. A cancelled token makes Take throw OperationCanceledException.
            /// </summary>
            public Task<byte[]> Read(CancellationToken cancellationToken) => Task.FromResult(this.inbox.Take(cancellationToken));

            public Task Write(byte[] data)
            {
                this.outbox.Add(data);
                return Task.CompletedTask;
            }
        }
    }
}
