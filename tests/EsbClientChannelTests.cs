/*
 * Tests EsbClientChannel against the in-process ESB client, where a publish reaches every started
 * client, including the sender. Each test builds its channels through one helper that initialises
 * them and registers their disconnect for cleanup. A temp file serves as the config file, because
 * that client starts only when the file exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DRAVEVIA.CIU.Common;
using DRAVEVIA.CIU.Logging;
using Xunit;
using static DRAVEVIA.CIU.Channels.Tests.TestSupport;

namespace DRAVEVIA.CIU.Channels.Tests
{
    public class EsbClientChannelTests : ChannelTests
    {
        private EsbClientChannel Channel(string configFile, MqRecorder handler)
        {
            // A 500 ms ReconnectInterval keeps the reconnect test short; both subscribe flags are
            // on, so string and binary messages reach the handler.
            var channel = new EsbClientChannel { ConfigFile = configFile, SubscribeStringMessage = true, SubscribeBinaryMessage = true, ReconnectInterval = 500, ChannelHandler = handler, Logger = new CiuLogger() };
            channel.Initialize();
            StopAfterTest(channel.DisconnectAsync);
            return channel;
        }

        [Fact]
        public async Task ChannelsExchangeStringAndBinaryMessages()
        {
            string configFile = Path.GetTempFileName();
            MqRecorder handlerA = new MqRecorder(), handlerB = new MqRecorder();
            EsbClientChannel channelA = Channel(configFile, handlerA), channelB = Channel(configFile, handlerB);
            await channelA.ConnectAsync();
            await channelB.ConnectAsync();
            Assert.True(channelA.IsConnected());
            // handlerB has seen exactly one ChannelActive, from its own successful connect.
            Assert.Equal(1, handlerB.Actives);

            channelA.Publish("T1", "text");
            channelA.Publish("T2", new byte[] { 0, 1, 2 });
            Assert.True(await Eventually(() => handlerB.Received.Count == 2));
            Assert.Equal(("T1", (object)"text"), handlerB.Received.ElementAt(0));
            Assert.Equal("T2", handlerB.Received.ElementAt(1).Topic);
            Assert.Equal(new byte[] { 0, 1, 2 }, handlerB.Received.ElementAt(1).Message);

            await channelB.DisconnectAsync();
            Assert.Equal(1, handlerB.Inactives);
            Assert.False(channelB.IsConnected());
            channelA.Publish("T3", "after");
            // The stopped channel has left the bus, so the count stays at the two earlier
            // messages.
            Assert.Equal(2, handlerB.Received.Count);
        }

        [Fact]
        public async Task MissingConfigFileLeavesChannelUnconnectedUntilReconnect()
        {
            // A fresh Guid name gives a path that does not exist yet, so the first connect fails.
            string configFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
            var handler = new MqRecorder();
            var channel = Channel(configFile, handler);
            await channel.ConnectAsync();
            Assert.False(channel.IsConnected());
            Assert.Equal(0, handler.Actives);
            Assert.Throws<ChannelNotActiveException>(() => channel.Publish("T1", "text"));

            File.WriteAllText(configFile, "");
            // This reconnect comes less than the 500 ms interval after the failed connect, and the
            // test expects it to leave the channel unconnected; after the 600 ms wait the next one
            // succeeds.
            await channel.ReconnectAsync();
            Assert.False(channel.IsConnected());
            await Task.Delay(600);
            await channel.ReconnectAsync();
            Assert.True(channel.IsConnected());
            Assert.Equal(1, handler.Actives);
            File.Delete(configFile);
        }

        [Fact]
        public void InitializeRefusesMissingSettings()
        {
            // Each case leaves out one of the three settings: config file, channel handler and
            // logger.
            Assert.ThrowsAny<Exception>(() => new EsbClientChannel { ChannelHandler = new MqRecorder(), Logger = new CiuLogger() }.Initialize());
            Assert.ThrowsAny<Exception>(() => new EsbClientChannel { ConfigFile = "esb.config", Logger = new CiuLogger() }.Initialize());
            Assert.ThrowsAny<Exception>(() => new EsbClientChannel { ConfigFile = "esb.config", ChannelHandler = new MqRecorder() }.Initialize());
        }

        [Fact]
        public async Task FailingHandlerGetsChannelExceptionAndFalseDisconnects()
        {
            string configFile = Path.GetTempFileName();
            // The handler throws on receive and answers ChannelException with false, which the
            // test expects to close the channel.
            var handler = new MqRecorder { ThrowOnReceive = true, KeepOnException = false };
            var channel = Channel(configFile, handler);
            await channel.ConnectAsync();

            channel.Publish("T1", "text");

            Assert.IsType<ChannelHandlerException>(handler.Exceptions.Single());
            Assert.True(await Eventually(() => handler.Inactives == 1));
            Assert.False(channel.IsConnected());
        }
    }
}
