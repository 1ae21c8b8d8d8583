using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Channels;
using System;

namespace DRAVEVIA.CIU.Channels
{
    /// <summary>
    /// TcpServerChannelHandler
    /// </summary>
    internal class TcpServerChannelHandler : SimpleChannelInboundHandler<object>
    {
        /// <summary>
        /// 是否线程安全的?
        /// </summary>
        public override bool IsSharable => true;

        /// <summary>
        /// TCP服务端事件监听.
        /// </summary>
        public ITcpServerChannelEvent ChannelEvent { get; set; }


        ///<summary>
        /// 通道激活, 交由 <see cref="ChannelEvent"/> 处理.
        ///</summary>
        public override void ChannelActive(IChannelHandlerContext context)
        {
            // Sharable: one instance may serve many channels, so it holds no per-channel state and
            // only forwards to ChannelEvent.
            ChannelEvent.OnChannelActive(context);
        }

        ///<summary>
        /// 通道断开, 交由 <see cref="ChannelEvent"/> 处理.
        ///</summary>
        public override void ChannelInactive(IChannelHandlerContext context)
        {
            ChannelEvent.OnChannelInactive(context);
        }

        ///<summary>
        /// Is called for each received message.
        ///</summary>
        protected override void ChannelRead0(IChannelHandlerContext context, object message)
        {
            ChannelEvent.OnChannelReceive(context, message);
        }

        ///<summary>
        /// 读取完成后刷新输出.
        ///</summary>
        public override void ChannelReadComplete(IChannelHandlerContext context)
        {
            // Flushes writes queued while handling a read batch in one go.
            context.Flush();
        }

        ///<summary>
        /// User event trigger.
        ///</summary>
        public override void UserEventTriggered(IChannelHandlerContext context, object evt)
        {
            // Only idle events go to ChannelEvent; any other user event goes on down the pipeline.
            if (evt is IdleStateEvent idle)
            {
                ChannelEvent.OnChannelIdle(context, idle);
            }
            else
            {
                base.UserEventTriggered(context, evt);
            }
        }

        ///<summary>
        /// Exception handler.
        /// 
        /// Sub-classes may override this method to change behavior.
        ///</summary>
        public override void ExceptionCaught(IChannelHandlerContext context, Exception exception)
        {
            ChannelEvent.OnExceptionCaught(context, exception);
        }
    }
}
