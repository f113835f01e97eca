using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Okta.Devices.SDK.Communication;
using Okta.Devices.SDK.Communication.Cbor;
using Okta.Devices.SDK.Communication.Cbor.InvalidModels;
using Xunit;

namespace Security.Tests.Sdk
{
    public class CborChannelTests
    {
        [Fact]
        public async Task CborUserCrossesAnInsecureChannelUnchanged()
        {
            var wire = new QueueChannel();
            var channel = new InsecureChannel(wire);

            await channel.Write(new CborUser("00u1", "ann@example.com", "Ann", null));
            var read = await channel.Read<CborUser>(CancellationToken.None);

            Assert.Equal("00u1", read.Id);
            Assert.Equal("ann@example.com", read.PreferredUsername);
            Assert.Equal("Ann", read.GivenName);
            Assert.Null(read.FamilyName);
        }

        [Fact]
        public void ModelWithUnknownKeysIsRejected()
        {
            var bytes = new CborUserWithInvalidKeys("00u1", "ann@example.com", "Ann", "Lee").Serialize();

            Assert.ThrowsAny<Exception>(() => bytes.Deserialize<CborUser>());
        }

        private sealed class QueueChannel : IChannel
        {
            private readonly BlockingCollection<byte[]> messages = new BlockingCollection<byte[]>();

            public Task<byte[]> Read(CancellationToken cancellationToken) => Task.FromResult(this.messages.Take(cancellationToken));

            public Task Write(byte[] data)
            {
                this.messages.Add(data);
                return Task.CompletedTask;
            }
        }
    }
}
