/*
 * Checks how decode failures on a WMS server connection reach the recording handler and how its
 * KeepOnException flag decides whether the link survives. The test first sends a JSON message with
 * a numeric trans_id, which must surface as one DecoderException. It then sends a valid UTF-8
 * message to prove the connection still decodes. With the flag cleared, a second bad message must
 * make the server close the socket.
 */
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DotNetty.Codecs;
using DRAVEVIA.CIU.Message;
using Xunit;
using static DRAVEVIA.CIU.Channels.Tests.TestSupport;

namespace DRAVEVIA.CIU.Channels.Tests
{
    public class DecodeFailureTests : ChannelTests
    {
        [Fact]
        public async Task BadMessageReachesHandlerWhichKeepsOrClosesTheLink()
        {
            var handler = new TcpRecorder { KeepOnException = true };
            var server = await StartServer(new WmsTcpServerChannel(), handler);
            using TcpClient peer = await ConnectPeer(server.Port);
            NetworkStream stream = peer.GetStream();

            // The test expects a numeric trans_id to fail decoding rather than be converted to a
            // string.
            await stream.WriteAsync(Encoding.ASCII.GetBytes("{\"trans_id\":1,\"payload\":\"p\"}"));
            Assert.True(await Eventually(() => handler.Exceptions.Count == 1));
            Assert.IsType<DecoderException>(handler.Exceptions.Single());
            // UTF-8 with non-ASCII text shows the decoder treats the payload as UTF-8, not ASCII.
            await stream.WriteAsync(Encoding.UTF8.GetBytes("{\"trans_id\":\"T9\",\"payload\":\"kept 已收\"}"));
            Assert.True(await Eventually(() => handler.Received.Count == 1));
            Assert.Equal("kept 已收", ((WmsMsg)handler.Received.Single()).Payload);

            // The flag is read when the next failure arrives, so changing it here applies to the
            // third message.
            handler.KeepOnException = false;
            await stream.WriteAsync(Encoding.ASCII.GetBytes("{\"trans_id\":[]}"));
            Assert.True(await IsClosedByPeer(stream));
            Assert.Equal(2, handler.Exceptions.Count);
        }
    }
}
