using DotNetty.Transport.Channels;

namespace DRAVEVIA.CIU.Channels
{
    /// <summary>
    /// Networking message receive handler interface.
    /// </summary>
    public interface ITcpServerChannelHandler
    {
        /// <summary>
        /// Start inform invoke at channel start
        /// </summary>
        void ServerStart();

        /// <summary>
        /// Stop inform invoke at channel stop
        /// </summary>
        void ServerStop();

        /// <summary>
        /// Per-connection callbacks, alongside the server-wide ServerStart and ServerStop.
        /// </summary>
        void ChannelActive(IChannelHandlerContext context);
        void ChannelInactive(IChannelHandlerContext context);
        void ChannelReceive(IChannelHandlerContext context, object message);
        /// <summary>
        /// Returns bool, unlike the void OnExceptionCaught on the server event interface.
        /// </summary>
        bool ChannelException(IChannelHandlerContext context, System.Exception exception);
    }

}
