/*
 * Tests for TCP client channels covering reconnect timing, stopping, reader-idle closing and
 * encode failures, each run against a plain loopback socket listener. Every client is started
 * through the ChannelTests helpers, which register its StopAsync so the channel is shut down after
 * the test. A TcpRecorder attached as handler counts the connections and drops the channel
 * reports, and the tests poll those counts.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DotNetty.Codecs;
using DRAVEVIA.CIU.Common;
using DRAVEVIA.CIU.Message;
using Xunit;
using static DRAVEVIA.CIU.Channels.Tests.TestSupport;

namespace DRAVEVIA.CIU.Channels.Tests
{
    public class TcpClientChannelTests : ChannelTests
    {
        /// <summary>
        /// A well-formed message: four header bytes and a one-byte body, so any send failure comes
        /// from the link state and not from encoding.
        /// </summary>
        private static TdspMsg Message() => new TdspMsg { Header = new byte[] { 1, 2, 3, 4 }, Body = new byte[] { 9 } };

        /// <summary>
        /// After a failed connect ReconnectInterval applies; after a drop only the global minimum
        /// (GlobalSettings.MinTcpClientReconnectInterval, 1000 ms by default) does.
        /// </summary>
        [Fact]
        public async Task ClientReconnectsAfterFailedConnectAndAfterDrop()
        {
            // Nothing listens on this port yet, so the connect attempt made during start fails and
            // the 2000 ms ReconnectInterval starts counting.
            int port = FreePort();
            var handler = new TcpRecorder();
            var client = await StartClient(new TdspTcpClientChannel { ReconnectInterval = 2000 }, port, handler);
            Assert.False(client.IsConnected());
            await Assert.ThrowsAsync<ChannelNotActiveException>(() => client.SendMessageAsync(Message()));

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            // At about 1200 ms the interval has not elapsed, so ReconnectAsync must leave the
            // client unconnected; by about 2200 ms it has, and the second call connects.
            await Task.Delay(1200);
            await client.ReconnectAsync();
            Assert.False(client.IsConnected());
            await Task.Delay(1000);
            await client.ReconnectAsync();
            Assert.True(client.IsConnected());

            // Accepting and disposing the peer at once closes the socket from the far side, which
            // the client must report as exactly one inactive.
            using (TcpClient peer = await listener.AcceptTcpClientAsync())
            {
            }

            Assert.True(await Eventually(() => handler.Inactives == 1));
            Assert.False(client.IsConnected());
            // Right after the drop the 1000 ms minimum blocks reconnecting; after 1100 ms it is
            // allowed, giving a second ChannelActive and so two recorded ids.
            await client.ReconnectAsync();
            Assert.False(client.IsConnected());
            await Task.Delay(1100);
            await client.ReconnectAsync();
            Assert.True(client.IsConnected());
            Assert.Equal(2, handler.Clients.Count);
        }

        [Fact]
        public async Task StopEndsTheLink()
        {
            var handler = new TcpRecorder();
            var client = new TdspTcpClientChannel();
            using TcpClient peer = await StartClientWithPeer(client, handler);

            await client.StopAsync();

            Assert.True(await IsClosedByPeer(peer.GetStream()));
            Assert.False(client.IsConnected());
            Assert.True(await Eventually(() => handler.Inactives == 1));
        }

        [Fact]
        public async Task ReaderIdleTimeoutClosesTheLink()
        {
            var handler = new TcpRecorder();
            // The peer never writes, so the reader idle time runs out and the channel itself must
            // close the socket, which the peer sees as end of stream.
            var client = new AccsTcpClientChannel { ReaderIdleTime = 1 };
            using TcpClient peer = await StartClientWithPeer(client, handler);

            Assert.True(await IsClosedByPeer(peer.GetStream()));
            Assert.True(await Eventually(() => handler.Inactives == 1));
            Assert.False(client.IsConnected());
        }

        [Fact]
        public async Task EncodeFailureReachesHandlerAndFalseClosesTheLink()
        {
            // The handler returns true from ChannelException, which must keep the link open after
            // the failure.
            var handler = new TcpRecorder { KeepOnException = true };
            var client = new TdspTcpClientChannel();
            using TcpClient peer = await StartClientWithPeer(client, handler);
            // A null header makes encoding fail before anything reaches the wire.
            var bad = new TdspMsg { Header = null, Body = new byte[] { 1 } };

            await Assert.ThrowsAsync<EncoderException>(() => client.SendMessageAsync(bad));
            Assert.IsType<EncoderException>(handler.Exceptions.Single());
            Assert.True(client.IsConnected());

            // Now the handler returns false, and the same failure must close the connection.
            handler.KeepOnException = false;
            await Assert.ThrowsAsync<EncoderException>(() => client.SendMessageAsync(bad));
            Assert.True(await IsClosedByPeer(peer.GetStream()));
        }
    }
}
