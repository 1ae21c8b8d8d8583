// Stand-in for the MQTTnet 3 event, handler and result types, which no registry serves. The
// MqttClient stand-in fills them from the MQTTnet 5 client's events and results.
using System;
using System.Threading.Tasks;

namespace MQTTnet
{
    /// <summary>
    /// Read-only, with only Topic and Payload, unlike MQTTnet 3's MqttApplicationMessage, which has
    /// settable properties and also carries QoS and retain.
    /// </summary>
    public class MqttApplicationMessage
    {
        public MqttApplicationMessage(string topic, byte[] payload)
        {
            Topic = topic;
            Payload = payload;
        }

        public string Topic { get; }

        public byte[] Payload { get; }
    }

    public class MqttApplicationMessageReceivedEventArgs
    {
        public MqttApplicationMessageReceivedEventArgs(MqttApplicationMessage applicationMessage)
        {
            ApplicationMessage = applicationMessage;
        }

        public MqttApplicationMessage ApplicationMessage { get; }
    }
}

namespace MQTTnet.Client.Connecting
{
    /// <summary>
    /// Empty here, whereas MQTTnet 3's connected event arguments carry the AuthenticateResult.
    /// </summary>
    public class MqttClientConnectedEventArgs
    {
    }

    public class MqttClientConnectedHandlerDelegate
    {
        private readonly Func<MqttClientConnectedEventArgs, Task> m_Handler;

        public MqttClientConnectedHandlerDelegate(Func<MqttClientConnectedEventArgs, Task> handler)
        {
            m_Handler = handler;
        }

        internal Task HandleAsync(MqttClientConnectedEventArgs eventArgs) => m_Handler(eventArgs);
    }
}

namespace MQTTnet.Client.Disconnecting
{
    /// <summary>
    /// Carries only Exception, whereas MQTTnet 3 also gives ClientWasConnected and the reason.
    /// </summary>
    public class MqttClientDisconnectedEventArgs
    {
        public MqttClientDisconnectedEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public class MqttClientDisconnectedHandlerDelegate
    {
        private readonly Func<MqttClientDisconnectedEventArgs, Task> m_Handler;

        public MqttClientDisconnectedHandlerDelegate(Func<MqttClientDisconnectedEventArgs, Task> handler)
        {
            m_Handler = handler;
        }

        internal Task HandleAsync(MqttClientDisconnectedEventArgs eventArgs) => m_Handler(eventArgs);
    }
}

namespace MQTTnet.Client.Receiving
{
    public class MqttApplicationMessageReceivedHandlerDelegate
    {
        private readonly Action<MqttApplicationMessageReceivedEventArgs> m_Handler;

        public MqttApplicationMessageReceivedHandlerDelegate(Action<MqttApplicationMessageReceivedEventArgs> handler)
        {
            m_Handler = handler;
        }

        internal void Handle(MqttApplicationMessageReceivedEventArgs eventArgs) => m_Handler(eventArgs);
    }
}

namespace MQTTnet.Client.Publishing
{
    public class MqttClientPublishResult
    {
        public MqttClientPublishResult(string reasonCode, string reasonString)
        {
            ReasonCode = reasonCode;
            ReasonString = reasonString;
        }

        public string ReasonCode { get; }

        public string ReasonString { get; }
    }
}

namespace MQTTnet.Protocol
{
    public enum MqttQualityOfServiceLevel
    {
        AtMostOnce = 0,
        AtLeastOnce = 1,
        ExactlyOnce = 2
    }
}
