/*
 * Tests for TCP server channels covering the client list by id, sending to and closing one client
 * or all, start and stop reporting with a relisten delay, a failing start handler, the libuv
 * transport and idle closing. Peers are plain TcpClients on loopback, while the server's
 * TcpRecorder counts starts, stops, connections and received messages. Channels started through
 * StartServer and StartClient are stopped again after each test.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DRAVEVIA.CIU.Common;
using DRAVEVIA.CIU.Message;
using Xunit;
using static DRAVEVIA.CIU.Channels.Tests.TestSupport;

namespace DRAVEVIA.CIU.Channels.Tests
{
    public class TcpServerChannelTests : ChannelTests
    {
        /// <summary>
        /// A console message arrives as its raw ASCII text with no framing, so "to B" is read back
        /// as exactly four bytes.
        /// </summary>
        private static ConsoleMsg Text(string text) => new ConsoleMsg { Text = text };

        [Fact]
        public async Task ServerListsSendsToAndClosesClientsById()
        {
            var handler = new TcpRecorder();
            var server = await StartServer(new ConsoleTcpServerChannel(), handler);
            Assert.Empty(server.BrowserClient());
            using TcpClient peerA = await ConnectPeer(server.Port);
            NetworkStream streamA = peerA.GetStream();
            Assert.True(await Eventually(() => server.BrowserClient().Count == 1));
            using TcpClient peerB = await ConnectPeer(server.Port);
            NetworkStream streamB = peerB.GetStream();
            Assert.True(await Eventually(() => server.BrowserClient().Count == 2));
            // Clients are queued in ChannelActive order, and B connects only after the list
            // already shows A, so element 0 is A's id.
            var idA = handler.Clients.ElementAt(0);
            var idB = handler.Clients.ElementAt(1);
            // A list entry is the channel id's short text, a dash, and ends with a colon and the
            // client's port, here the local port of peer A's socket.
            Assert.Contains(server.BrowserClient(), c => c.StartsWith(idA.AsShortText() + "-") && c.EndsWith(":" + ((IPEndPoint)peerA.Client.LocalEndPoint).Port));

            await server.SendMessageAsync(idB, Text("to B"));
            Assert.Equal("to B", Encoding.ASCII.GetString(await ReadExactly(streamB, 4)));

            // After closing A by id, its stream must end, the list shrinks to B alone, and sending
            // to A's id must throw ChannelNotActiveException.
            await server.CloseClientAsync(idA);
            Assert.True(await IsClosedByPeer(streamA));
            Assert.True(await Eventually(() => server.BrowserClient().Count == 1));
            await Assert.ThrowsAsync<ChannelNotActiveException>(() => server.SendMessageAsync(idA, Text("gone")));

            // Closing all clients must empty the list by the time the call completes, and the
            // handler sees one inactive for each of the two clients.
            await server.CloseAllClientAsync();
            Assert.True(await IsClosedByPeer(streamB));
            Assert.Empty(server.BrowserClient());
            Assert.True(await Eventually(() => handler.Inactives == 2));
        }

        [Fact]
        public async Task ServerReportsStartAndStopAndListensAgainAfterRelistenInterval()
        {
            var handler = new TcpRecorder();
            // With RelistenInterval 1500 ms, a restart right after closing must not listen, while
            // one after 1600 ms must, raising Starts to 2.
            var server = await StartServer(new TdspTcpServerChannel { RelistenInterval = 1500 }, handler);
            Assert.True(server.IsStarted());
            Assert.Equal(1, handler.Starts);

            await server.CloseServerAsync();
            Assert.False(server.IsStarted());
            Assert.Equal(1, handler.Stops);
            await server.RestartAsync();
            Assert.False(server.IsStarted());

            await Task.Delay(1600);
            await server.RestartAsync();
            Assert.True(server.IsStarted());
            Assert.Equal(2, handler.Starts);
            using TcpClient peer = await ConnectPeer(server.Port);
            Assert.True(await Eventually(() => server.BrowserClient().Count == 1));

            // StopAsync reports a second stop; the stop registered by StartServer runs again when
            // the test is disposed.
            await server.StopAsync();
            Assert.Equal(2, handler.Stops);
            Assert.False(server.IsStarted());
        }

        [Fact]
        public async Task FailingServerStartHandlerLeavesTheServerClosed()
        {
            // ServerStart counts the start and then throws, so the server must end closed with one
            // stop reported and refuse connections with a SocketException.
            var handler = new TcpRecorder { ThrowOnServerStart = true };
            var server = await StartServer(new TdspTcpServerChannel(), handler);

            Assert.False(server.IsStarted());
            Assert.Equal(1, handler.Stops);
            await Assert.ThrowsAsync<SocketException>(() => ConnectPeer(server.Port));
        }

        [Fact]
        public async Task LibuvServerServesClients()
        {
            var handler = new TcpRecorder();
            // The libuv server is checked in both directions with a real client channel: one
            // message client to server, then one back to the only connected client's id.
            var server = await StartServer(new TdspTcpServerChannel { UseLibuv = true }, handler);
            Assert.True(server.IsStarted());
            var clientHandler = new TcpRecorder();
            var client = await StartClient(new TdspTcpClientChannel(), server.Port, clientHandler);

            await client.SendMessageAsync(new TdspMsg { Header = new byte[] { 1, 2, 3, 4 }, Body = new byte[] { 5 } });
            Assert.True(await Eventually(() => handler.Received.Count == 1));
            await server.SendMessageAsync(handler.Clients.Single(), new TdspMsg { Header = new byte[] { 4, 3, 2, 1 }, Body = new byte[] { 6 } });
            Assert.True(await Eventually(() => clientHandler.Received.Count == 1));
        }

        [Fact]
        public async Task ServerClosesIdleConnection()
        {
            var handler = new TcpRecorder();
            // The peer sends nothing, so the one-unit reader idle time must make the server close
            // the connection.
            var server = await StartServer(new VmsTcpServerChannel { ReaderIdleTime = 1 }, handler);
            using TcpClient peer = await ConnectPeer(server.Port);
            NetworkStream stream = peer.GetStream();

            Assert.True(await IsClosedByPeer(stream));
            Assert.True(await Eventually(() => handler.Inactives == 1));
        }
    }
}
