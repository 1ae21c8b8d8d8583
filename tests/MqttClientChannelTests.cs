/*
 * Tests MqttClientChannel against an MQTTnet 5 broker, reached through the MQTTnet 3 style client
 * API that the channel calls. Each test starts its own broker on a free port and registers its
 * stop for cleanup. One helper builds, initialises and connects a channel and registers its
 * disconnect the same way. The tests cover topic filtering, a publish timeout, a failed subscribe
 * and reconnecting after the broker restarts.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using DRAVEVIA.CIU.Common;
using DRAVEVIA.CIU.Logging;
using MQTTnet.Server;
using Xunit;
using static DRAVEVIA.CIU.Channels.Tests.TestSupport;

namespace DRAVEVIA.CIU.Channels.Tests
{
    /// <summary>
    /// Runs against an in-process MQTTnet 5 broker on 127.0.0.1.
    /// </summary>
    public class MqttClientChannelTests : ChannelTests
    {
        private const string Topic = "ciu/test";

        private async Task<MqttServer> StartBroker(int port)
        {
            // The default endpoint is bound to both the IPv4 and the IPv6 loopback address on the
            // chosen port.
            var options = new MqttServerOptionsBuilder()
                .WithDefaultEndpoint()
                .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback)
                .WithDefaultEndpointBoundIPV6Address(IPAddress.IPv6Loopback)
                .WithDefaultEndpointPort(port)
                .Build();
            MqttServer broker = new MqttServerFactory().CreateMqttServer(options);
            await broker.StartAsync();
            StopAfterTest(() => broker.StopAsync());
            return broker;
        }

        private async Task<MqttClientChannel> Connect(int port, string clientId, MqRecorder handler, params string[] topics)
        {
            var channel = new MqttClientChannel { Host = "127.0.0.1", Port = port, UserName = "ciu", Password = "secret", ClientId = clientId, ReconnectInterval = 500, SubscribeQosLevels = 1, SubscribeTopics = topics, ChannelHandler = handler, Logger = new CiuLogger() };
            channel.Initialize();
            StopAfterTest(channel.DisconnectAsync);
            await channel.ConnectAsync();
            return channel;
        }

        [Fact]
        public async Task ChannelReceivesStringAndBinaryMessagesOnItsTopic()
        {
            int port = FreePort();
            await StartBroker(port);
            var subscriber = new MqRecorder();
            MqttClientChannel channel = await Connect(port, "subscriber", subscriber, Topic);
            MqttClientChannel publisher = await Connect(port, "publisher", new MqRecorder());
            Assert.True(channel.IsConnected());
            Assert.True(await Eventually(() => subscriber.Actives == 1));

            publisher.Publish(Topic, "hello");
            publisher.Publish(Topic, new byte[] { 0, 200, 7 });
            // The subscriber subscribed only to ciu/test, so this message must not arrive.
            publisher.Publish("ciu/other", "not subscribed");

            Assert.True(await Eventually(() => subscriber.Received.Count == 2));
            Assert.Equal(Topic, subscriber.Received.ElementAt(0).Topic);
            Assert.Equal(Encoding.ASCII.GetBytes("hello"), subscriber.Received.ElementAt(0).Message);
            Assert.Equal(new byte[] { 0, 200, 7 }, subscriber.Received.ElementAt(1).Message);
            // The pause gives a wrongly delivered third message time to arrive before the count is
            // checked again.
            await Task.Delay(200);
            Assert.Equal(2, subscriber.Received.Count);
        }

        [Fact]
        public async Task PublishFailsWhenTheBrokerHoldsItPastSixSeconds()
        {
            int port = FreePort();
            MqttServer broker = await StartBroker(port);
            var release = new TaskCompletionSource();
            // Every publish is held in the broker until release completes or 15 seconds pass.
            broker.InterceptingPublishAsync += e => Task.WhenAny(release.Task, Task.Delay(15000));
            MqttClientChannel publisher = await Connect(port, "publisher", new MqRecorder());
            publisher.Publish(Topic, "first");

            // With the broker holding the first publish, the test expects this 32 MiB payload not
            // to get through, so Publish throws TimeoutException, after six seconds by the test
            // name.
            Assert.Throws<TimeoutException>(() => publisher.Publish(Topic, new byte[32 * 1024 * 1024]));
            // Releasing lets the held publishes finish, so the broker's stop need not wait out the
            // 15 seconds.
            release.SetResult();
        }

        [Fact]
        public async Task FailedSubscribeClosesTheBrokerConnection()
        {
            int port = FreePort();
            MqttServer broker = await StartBroker(port);
            var handler = new MqRecorder();
            // An empty topic filter is not valid in MQTT, so the subscribe fails, and the test
            // expects the channel to drop its broker connection.
            MqttClientChannel channel = await Connect(port, "subscriber", handler, "");

            Assert.False(channel.IsConnected());
            Assert.Equal(1, handler.Inactives);
            Assert.True(await Eventually(() => broker.GetClientsAsync().Result.Count == 0));
        }

        [Fact]
        public async Task ChannelGoesInactiveWhenBrokerStopsAndReconnectsWhenItIsBack()
        {
            int port = FreePort();
            MqttServer broker = await StartBroker(port);
            var handler = new MqRecorder();
            MqttClientChannel channel = await Connect(port, "subscriber", handler, Topic);
            Assert.True(channel.IsConnected());

            await broker.StopAsync();
            Assert.True(await Eventually(() => handler.Inactives == 1));
            Assert.False(channel.IsConnected());
            // Publishing while disconnected throws ChannelNotActiveException instead of waiting
            // for the broker.
            await Assert.ThrowsAsync<ChannelNotActiveException>(() => channel.PublishAsync(Topic, new byte[] { 1 }));

            await StartBroker(port);
            // The test waits past the 500 ms ReconnectInterval before it asks for a reconnect.
            await Task.Delay(600);
            await channel.ReconnectAsync();
            Assert.True(channel.IsConnected());
            MqttClientChannel publisher = await Connect(port, "publisher", new MqRecorder());
            publisher.Publish(Topic, "again");
            // The message reaches the handler, so the subscription holds again after the
            // reconnect.
            Assert.True(await Eventually(() => handler.Received.Count == 1));
        }
    }
}
