/*
 * Declares callbacks for a TCP client channel's lifecycle: activation, deactivation, received
 * messages, idle events from an idle-state handler and caught exceptions, each given the DotNetty
 * handler context.
 */
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Channels;

namespace DRAVEVIA.CIU.Channels
{
    public interface ITcpClientChannelEvent
    {
        void OnChannelActive(IChannelHandlerContext context);

        void OnChannelInactive(IChannelHandlerContext context);

        void OnChannelReceive(IChannelHandlerContext context, object message);

        void OnChannelIdle(IChannelHandlerContext context, IdleStateEvent idle);

        void OnExceptionCaught(IChannelHandlerContext context, System.Exception exception);
    }
}
