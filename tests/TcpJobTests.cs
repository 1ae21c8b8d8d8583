/*
 * Runs each TCP protocol channel end to end, as a caller would, against a raw socket peer or a
 * partner channel. The framed protocols (Accs, Cnrs, Anti, Tdsp, Rms) carry a header and a body,
 * built with the shared Frame helper and checked through FrameMsg. The WMS exchange carries JSON
 * messages with a transaction id and payload. The console and VMS servers pass each read through
 * unchanged, as text or as bytes. Each test waits for the recorder with Eventually, then sends a
 * reply and checks the exact bytes or message that arrive on the other side.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DRAVEVIA.CIU.Message;
using Xunit;
using static DRAVEVIA.CIU.Channels.Tests.TestSupport;

namespace DRAVEVIA.CIU.Channels.Tests
{
    /// <summary>
    /// One test for each protocol channel, as a caller uses it.
    /// </summary>
    public class TcpJobTests : ChannelTests
    {
        /// <summary>
        /// Two distinct four-byte headers let each assertion tell which frame a message came from.
        /// </summary>
        private static readonly byte[] HeaderA = { 0x10, 0x20, 0x30, 0x40 };
        private static readonly byte[] HeaderB = { 0x50, 0x60, 0x70, 0x01 };

        /// <summary>
        /// The message type must be a FrameMsg subtype with a parameterless constructor, or the
        /// cast or Activator call throws. The body is ASCII-encoded.
        /// </summary>
        private static FrameMsg NewMessage(Type type, byte[] header, string body)
        {
            var message = (FrameMsg)Activator.CreateInstance(type);
            message.Header = header;
            message.Body = Encoding.ASCII.GetBytes(body);
            return message;
        }

        /// <summary>
        /// Both the exact runtime type and the header bytes are compared, so a message decoded into
        /// the wrong protocol class fails here.
        /// </summary>
        private static void AssertMessage(object received, Type type, byte[] header, string body)
        {
            Assert.IsType(type, received);
            Assert.Equal(header, ((FrameMsg)received).Header);
            Assert.Equal(body, Encoding.ASCII.GetString(((FrameMsg)received).Body));
        }

        [Theory]
        [InlineData(typeof(AccsTcpClientChannel), typeof(AccsMsg))]
        [InlineData(typeof(CnrsTcpClientChannel), typeof(CnrsMsg))]
        public async Task ClientSplitsWholeFrameLengthFramesAndSends(Type channelType, Type messageType)
        {
            var handler = new TcpRecorder();
            var client = (TcpClientChannel)Activator.CreateInstance(channelType);
            using TcpClient peer = await StartClientWithPeer(client, handler);
            NetworkStream stream = peer.GetStream();

            // Two frames go out in a single write, so the client's decoder must split one read
            // into two messages at the frame boundary.
            byte[] frames = Frame(HeaderA, Encoding.ASCII.GetBytes("first")).Concat(Frame(HeaderB, Encoding.ASCII.GetBytes("second frame"))).ToArray();
            await stream.WriteAsync(frames);
            Assert.True(await Eventually(() => handler.Received.Count == 2));
            AssertMessage(handler.Received.ElementAt(0), messageType, HeaderA, "first");
            AssertMessage(handler.Received.ElementAt(1), messageType, HeaderB, "second frame");

            // The reply is checked byte for byte against the Frame helper's output, so encoding
            // and decoding must use the same layout.
            await client.SendMessageAsync(NewMessage(messageType, HeaderB, "answer"));
            byte[] expected = Frame(HeaderB, Encoding.ASCII.GetBytes("answer"));
            Assert.Equal(expected, await ReadExactly(stream, expected.Length));
        }

        [Theory]
        [InlineData(typeof(AntiTcpServerChannel), typeof(AntiTcpClientChannel), typeof(AntiMsg))]
        [InlineData(typeof(TdspTcpServerChannel), typeof(TdspTcpClientChannel), typeof(TdspMsg))]
        public async Task ClientAndServerExchangeMessages(Type serverType, Type clientType, Type messageType)
        {
            var serverHandler = new TcpRecorder();
            var server = await StartServer((TcpServerChannel)Activator.CreateInstance(serverType), serverHandler);
            var clientHandler = new TcpRecorder();
            var client = await StartClient((TcpClientChannel)Activator.CreateInstance(clientType), server.Port, clientHandler);

            // The two sends are started in order and awaited together. The assertions below still
            // expect "one" before "two", so these send calls must keep their call order on the
            // wire.
            await Task.WhenAll(client.SendMessageAsync(NewMessage(messageType, HeaderA, "one")), client.SendMessageAsync(NewMessage(messageType, HeaderB, "two")));
            Assert.True(await Eventually(() => serverHandler.Received.Count == 2));
            AssertMessage(serverHandler.Received.ElementAt(0), messageType, HeaderA, "one");
            AssertMessage(serverHandler.Received.ElementAt(1), messageType, HeaderB, "two");

            // Clients.Single assumes exactly one accepted connection. Replying to it must reach
            // the client channel's own handler.
            await server.SendMessageAsync(serverHandler.Clients.Single(), NewMessage(messageType, HeaderB, "reply"));
            Assert.True(await Eventually(() => clientHandler.Received.Count == 1));
            AssertMessage(clientHandler.Received.Single(), messageType, HeaderB, "reply");
        }

        [Fact]
        public async Task WmsClientAndServerExchangeJsonMessages()
        {
            var serverHandler = new TcpRecorder();
            var server = await StartServer(new WmsTcpServerChannel(), serverHandler);
            var clientHandler = new TcpRecorder();
            var client = await StartClient(new WmsTcpClientChannel(), server.Port, clientHandler);

            await client.SendMessageAsync(new WmsMsg { TransId = "T1", Payload = "{\"a\":1}" });
            await client.SendMessageAsync(new WmsMsg { TransId = "T2", Payload = "second" });
            Assert.True(await Eventually(() => serverHandler.Received.Count == 2));
            // The order of TransId values shows two JSON messages sent back to back arrive as
            // separate messages, in sending order.
            Assert.Equal(new[] { "T1", "T2" }, serverHandler.Received.Cast<WmsMsg>().Select(m => m.TransId));
            // A payload that is itself JSON text comes back as the same string, not as a nested
            // object.
            Assert.Equal("{\"a\":1}", serverHandler.Received.Cast<WmsMsg>().First().Payload);

            await server.SendMessageAsync(serverHandler.Clients.Single(), new WmsMsg { TransId = "R1", Payload = "done" });
            Assert.True(await Eventually(() => clientHandler.Received.Count == 1));
            var reply = (WmsMsg)clientHandler.Received.Single();
            Assert.Equal(("R1", "done"), (reply.TransId, reply.Payload));
        }

        [Fact]
        public async Task RmsServerSplitsWholeFrameLengthFramesAndSends()
        {
            var handler = new TcpRecorder();
            var server = await StartServer(new RmsTcpServerChannel(), handler);
            using TcpClient peer = await ConnectPeer(server.Port);
            NetworkStream stream = peer.GetStream();

            // The second body holds 0 and 255, so the RMS decoder must treat the body as raw
            // bytes, not as text.
            await stream.WriteAsync(Frame(HeaderA, Encoding.ASCII.GetBytes("rms one")).Concat(Frame(HeaderB, new byte[] { 0, 255 })).ToArray());
            Assert.True(await Eventually(() => handler.Received.Count == 2));
            AssertMessage(handler.Received.ElementAt(0), typeof(RmsMsg), HeaderA, "rms one");
            Assert.Equal(new byte[] { 0, 255 }, ((RmsMsg)handler.Received.ElementAt(1)).Body);

            await server.SendMessageAsync(handler.Clients.Single(), new RmsMsg { Header = HeaderB, Body = new byte[] { 1, 2, 3 } });
            // The 9 read here equals the length of Frame(HeaderB, three bytes): six bytes beyond
            // the three-byte body.
            Assert.Equal(Frame(HeaderB, new byte[] { 1, 2, 3 }), await ReadExactly(stream, 9));
        }

        [Fact]
        public async Task ConsoleServerTakesEachReadAsText()
        {
            var handler = new TcpRecorder();
            var server = await StartServer(new ConsoleTcpServerChannel(), handler);
            using TcpClient peer = await ConnectPeer(server.Port);
            NetworkStream stream = peer.GetStream();

            // Nothing splits on line endings: the whole read, CR and LF included, becomes one
            // ConsoleMsg.
            await stream.WriteAsync(Encoding.ASCII.GetBytes("status\r\n"));
            Assert.True(await Eventually(() => handler.Received.Count == 1));
            Assert.Equal("status\r\n", ((ConsoleMsg)handler.Received.Single()).Text);

            await server.SendMessageAsync(handler.Clients.Single(), new ConsoleMsg { Text = "ok" });
            // Exactly two bytes are read, so sending adds no terminator to the text.
            Assert.Equal("ok", Encoding.ASCII.GetString(await ReadExactly(stream, 2)));
        }

        [Fact]
        public async Task VmsServerTakesEachReadAsBytes()
        {
            var handler = new TcpRecorder();
            var server = await StartServer(new VmsTcpServerChannel(), handler);
            using TcpClient peer = await ConnectPeer(server.Port);
            NetworkStream stream = peer.GetStream();

            // The 0x00 byte in the middle must pass through, so the VMS server keeps each read as
            // bytes without treating zero as an end marker.
            await stream.WriteAsync(new byte[] { 0x02, 0x00, 0x41, 0x03 });
            Assert.True(await Eventually(() => handler.Received.Count == 1));
            Assert.Equal(new byte[] { 0x02, 0x00, 0x41, 0x03 }, ((VmsMsg)handler.Received.Single()).Data);

            await server.SendMessageAsync(handler.Clients.Single(), new VmsMsg { Data = new byte[] { 0x06, 0x07 } });
            // The reply goes out as the raw Data bytes with no framing added.
            Assert.Equal(new byte[] { 0x06, 0x07 }, await ReadExactly(stream, 2));
        }
    }
}
