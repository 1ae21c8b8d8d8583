/*
 * Declares a TCP client handler for activation, deactivation, received messages and exceptions,
 * where the exception callback returns a bool to its caller.
 */
using DotNetty.Transport.Channels;

namespace DRAVEVIA.CIU.Channels
{
    public interface ITcpClientChannelHandler
    {
        void ChannelActive(IChannelHandlerContext context);
        void ChannelInactive(IChannelHandlerContext context);
        void ChannelReceive(IChannelHandlerContext context, object message);
        bool ChannelException(IChannelHandlerContext context, System.Exception exception);
    }
}
