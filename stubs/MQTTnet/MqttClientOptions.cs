// Stand-in for the MQTTnet 3 client options, which no registry serves; they build MQTTnet 5 options.
extern alias MQTTnet5;

using Mqtt5 = MQTTnet5::MQTTnet;

namespace MQTTnet.Client.Options
{
    public interface IMqttClientOptions
    {
    }

    /// <summary>
    /// Internal here, unlike MQTTnet 3's public, settable MqttClientOptions, so options can only
    /// come from the builder.
    /// </summary>
    internal class MqttClientOptions : IMqttClientOptions
    {
        public MqttClientOptions(Mqtt5.MqttClientOptions options)
        {
            Options = options;
        }

        public Mqtt5.MqttClientOptions Options { get; }
    }

    public class MqttClientOptionsBuilder
    {
        private readonly Mqtt5.MqttClientOptionsBuilder m_Builder = new Mqtt5.MqttClientOptionsBuilder();

        public MqttClientOptionsBuilder WithTcpServer(string host, int port)
        {
            m_Builder.WithTcpServer(host, port);
            return this;
        }

        public MqttClientOptionsBuilder WithCredentials(string userName, string password)
        {
            m_Builder.WithCredentials(userName, password);
            return this;
        }

        public MqttClientOptionsBuilder WithClientId(string clientId)
        {
            m_Builder.WithClientId(clientId);
            return this;
        }

        public IMqttClientOptions Build()
        {
            return new MqttClientOptions(m_Builder.Build());
        }
    }
}
