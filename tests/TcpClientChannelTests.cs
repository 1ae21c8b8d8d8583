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
        private static TdspMsg Message() => new TdspMsg { Header = new byte[] { 1, 2, 3, 4 }, Body = new byte[] { 9 } };

        /// <summary>
        /// After a failed connect ReconnectInterval applies; after a drop only the global minimum
        /// (GlobalSettings.MinTcpClientReconnectInterval, 1000 ms by default) does.
        /// </summary>
        [Fact]
        public async Task ClientReconnectsAfterFailedConnectAndAfterDrop()
        {
            int port = FreePort();
            var handler = new ClientRecorder();
            var client = await StartClient(new TdspTcpClientChannel { ReconnectInterval = 2000 }, port, handler);
            Assert.False(client.IsConnected());
            await Assert.ThrowsAsync<ChannelNotActiveException>(() => client.SendMessageAsync(Message()));

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            await Task.Delay(1200);
            await client.ReconnectAsync();
            Assert.False(client.IsConnected());
            await Task.Delay(1000);
            await client.ReconnectAsync();
            Assert.True(client.IsConnected());

            using (TcpClient peer = await listener.AcceptTcpClientAsync())
            {
            }

            Assert.True(await Eventually(() => handler.Inactives == 1));
            Assert.False(client.IsConnected());
            await client.ReconnectAsync();
            Assert.False(client.IsConnected());
            await Task.Delay(1100);
            await client.ReconnectAsync();
            Assert.True(client.IsConnected());
            Assert.Equal(2, handler.Actives);
            listener.Stop();
        }

        [Fact]
        public async Task StopEndsTheLink()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var handler = new ClientRecorder();
            var client = await StartClient(new TdspTcpClientChannel(), ((IPEndPoint)listener.LocalEndpoint).Port, handler);
            using TcpClient peer = await listener.AcceptTcpClientAsync();

            await client.StopAsync();

            Assert.True(await IsClosedByPeer(peer.GetStream()));
            Assert.False(client.IsConnected());
            Assert.True(await Eventually(() => handler.Inactives == 1));
            listener.Stop();
        }

        [Fact]
        public async Task ReaderIdleTimeoutClosesTheLink()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var handler = new ClientRecorder();
            var client = await StartClient(new AccsTcpClientChannel { ReaderIdleTime = 1 }, ((IPEndPoint)listener.LocalEndpoint).Port, handler);
            using TcpClient peer = await listener.AcceptTcpClientAsync();

            Assert.True(await IsClosedByPeer(peer.GetStream()));
            Assert.True(await Eventually(() => handler.Inactives == 1));
            Assert.False(client.IsConnected());
            listener.Stop();
        }

        [Fact]
        public async Task EncodeFailureReachesHandlerAndFalseClosesTheLink()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var handler = new ClientRecorder { KeepOnException = false };
            var client = await StartClient(new TdspTcpClientChannel(), ((IPEndPoint)listener.LocalEndpoint).Port, handler);
            using TcpClient peer = await listener.AcceptTcpClientAsync();

            // The link may close before the write completes, failing the send as well.
            await Record.ExceptionAsync(() => client.SendMessageAsync(new TdspMsg { Header = null, Body = new byte[] { 1 } }));

            Assert.True(await Eventually(() => handler.Exceptions.Count == 1));
            Assert.IsType<EncoderException>(handler.Exceptions.Single());
            Assert.True(await IsClosedByPeer(peer.GetStream()));
            listener.Stop();
        }
    }
}
