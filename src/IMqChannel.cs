/*
 * Declares a message-queue channel that connects, disconnects, reconnects and publishes text or
 * byte payloads under a transaction id, and a handler for activity changes, topic messages and
 * exceptions.
 */
using System.Threading.Tasks;

namespace DRAVEVIA.CIU.Channels
{
    public interface IMqChannel
    {
        bool IsConnected();
        void Initialize();
        Task ConnectAsync();
        Task DisconnectAsync();
        Task ReconnectAsync();
        void Publish(string transId, string message);
        void Publish(string transId, byte[] message);
    }

    public interface IMqClientChannelHandler
    {
        void ChannelActive();
        void ChannelInactive();
        void ChannelReceive(string topic, byte[] message);
        void ChannelReceive(string topic, string message);
        bool ChannelException(System.Exception exception);
    }
}
