/*
 * Adapts DotNetty inbound events to an ITcpClientChannelEvent: activation, deactivation, each read
 * message, idle-state events and exceptions are forwarded to ChannelEvent, and pending writes are
 * flushed after each read batch. Because IsSharable is true, one instance can be added to several
 * pipelines at once.
 */
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Channels;
using System;

namespace DRAVEVIA.CIU.Channels
{
    internal class TcpClientChannelHandler : SimpleChannelInboundHandler<object>
    {
        public override bool IsSharable => true;

        public ITcpClientChannelEvent ChannelEvent { get; set; }

        public override void ChannelActive(IChannelHandlerContext context)
        {
            ChannelEvent.OnChannelActive(context);
        }

        public override void ChannelInactive(IChannelHandlerContext context)
        {
            ChannelEvent.OnChannelInactive(context);
        }

        /// <summary>
        /// SimpleChannelInboundHandler releases reference-counted messages once this returns, so a
        /// buffer message must be retained if kept past the call.
        /// </summary>
        protected override void ChannelRead0(IChannelHandlerContext context, object message)
        {
            ChannelEvent.OnChannelReceive(context, message);
        }

        public override void ChannelReadComplete(IChannelHandlerContext context)
        {
            context.Flush();
        }

        public override void UserEventTriggered(IChannelHandlerContext context, object evt)
        {
            if (evt is IdleStateEvent idle)
            {
                ChannelEvent.OnChannelIdle(context, idle);
                return;
            }

            // Events other than idle-state events are passed on to the next handler unchanged.
            base.UserEventTriggered(context, evt);
        }

        public override void ExceptionCaught(IChannelHandlerContext context, Exception exception)
        {
            ChannelEvent.OnExceptionCaught(context, exception);
        }
     }
}
