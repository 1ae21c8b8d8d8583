// Stand-in for the MQTTnet 3 client API, which no registry serves: the factory and client that
// MqttClientChannel calls, handing every call on to the MQTTnet 5 client.
extern alias MQTTnet5;

using System.Buffers;
using System.Threading.Tasks;
using MQTTnet.Client.Connecting;
using MQTTnet.Client.Disconnecting;
using MQTTnet.Client.Options;
using MQTTnet.Client.Publishing;
using MQTTnet.Client.Receiving;
using MQTTnet.Protocol;
using Mqtt5 = MQTTnet5::MQTTnet;

namespace MQTTnet
{
    public class MqttFactory
    {
        public Client.MqttClient CreateMqttClient()
        {
            return new Client.MqttClient(new Mqtt5.MqttClientFactory().CreateMqttClient());
        }
    }
}

namespace MQTTnet.Client
{
    public class MqttClient
    {
        private readonly Mqtt5.IMqttClient m_Client;

        internal MqttClient(Mqtt5.IMqttClient client)
        {
            m_Client = client;
            m_Client.ConnectedAsync += e => ConnectedHandler?.HandleAsync(new MqttClientConnectedEventArgs()) ?? Task.CompletedTask;
            m_Client.DisconnectedAsync += e => DisconnectedHandler?.HandleAsync(new MqttClientDisconnectedEventArgs(e.Exception)) ?? Task.CompletedTask;
            m_Client.ApplicationMessageReceivedAsync += e =>
            {
                var message = new MqttApplicationMessage(e.ApplicationMessage.Topic, e.ApplicationMessage.Payload.ToArray());
                ApplicationMessageReceivedHandler?.Handle(new MqttApplicationMessageReceivedEventArgs(message));
                return Task.CompletedTask;
            };
        }

        public MqttClientConnectedHandlerDelegate ConnectedHandler { get; set; }

        public MqttClientDisconnectedHandlerDelegate DisconnectedHandler { get; set; }

        public MqttApplicationMessageReceivedHandlerDelegate ApplicationMessageReceivedHandler { get; set; }

        /// <summary>
        /// Returns a bare Task, unlike MQTTnet 3, whose ConnectAsync returns an
        /// MqttClientAuthenticateResult; options from any other builder fail the cast.
        /// </summary>
        public async Task ConnectAsync(IMqttClientOptions options)
        {
            await m_Client.ConnectAsync(((MqttClientOptions)options).Options);
        }

        public async Task SubscribeAsync(string topic, MqttQualityOfServiceLevel qualityOfServiceLevel)
        {
            await Mqtt5.MqttClientExtensions.SubscribeAsync(m_Client, topic, (Mqtt5.Protocol.MqttQualityOfServiceLevel)qualityOfServiceLevel);
        }

        public async Task UnsubscribeAsync(params string[] topics)
        {
            var builder = new Mqtt5.MqttClientUnsubscribeOptionsBuilder();
            foreach (string topic in topics)
            {
                builder.WithTopicFilter(topic);
            }

            await m_Client.UnsubscribeAsync(builder.Build());
        }

        /// <summary>
        /// Publishes at most once and not retained.
        /// </summary>
        public async Task<MqttClientPublishResult> PublishAsync(string topic, byte[] payload)
        {
            Mqtt5.MqttClientPublishResult result = await Mqtt5.MqttClientExtensions.PublishBinaryAsync(m_Client, topic, payload);
            // ReasonCode is the MQTTnet 5 enum's name as a string, whereas MQTTnet 3's publish
            // result carries an MqttClientPublishReasonCode enum.
            return new MqttClientPublishResult(result.ReasonCode.ToString(), result.ReasonString);
        }

        public async Task DisconnectAsync()
        {
            await m_Client.DisconnectAsync(new Mqtt5.MqttClientDisconnectOptions());
        }
    }
}
