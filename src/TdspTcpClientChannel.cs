/*
 * Gives each client connection the Tdsp pipeline: optional logging, idle detection, length-field
 * framing, Tdsp decoding and encoding, and a TcpClientChannelHandler that reports back to this
 * channel.
 */
using DotNetty.Codecs;
using DotNetty.Handlers.Logging;
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;
using DRAVEVIA.CIU.Common;

namespace DRAVEVIA.CIU.Channels
{
    /// <summary>
    /// Tdsp TCP客户端通道.
    /// </summary>
    public class TdspTcpClientChannel : TcpClientChannel
    {
        /// <summary>
        /// 初始化Bootstrap
        /// </summary>
        protected override IChannelHandler InitPipeline()
        {
            // The initializer runs once per new channel, so each channel gets its own decoder and
            // encoder; ByteToMessageDecoder keeps per-connection state and cannot be shared.
            return new ActionChannelInitializer<ISocketChannel>(channel =>
            {
                IChannelPipeline pipeline = channel.Pipeline;

                if (GlobalSettings.AppSettings.EnableInternalLogger)
                {
                    pipeline.AddLast(new LoggingHandler());
                }

                pipeline.AddLast(new IdleStateHandler(
                        ReaderIdleTime.ToTimeSpan(),
                        WriterIdleTime.ToTimeSpan(),
                        AllIdleTime.ToTimeSpan()));

                // The 2-byte length at offset 4 counts the whole frame because the -6 adjustment
                // cancels the 6 header bytes. A field of 20 gives a 20-byte frame, passed on with
                // its header, and frames over 65535 are rejected.
                pipeline.AddLast("frm_decoder", new LengthFieldBasedFrameDecoder(65535, 4, 2, -6, 0));
                pipeline.AddLast("msg_decoder", new TdspMsgDecoder { HexDumpBuffer = HexDumpDecoderBuffer, Logger = Logger });
                pipeline.AddLast("msg_encoder", new TdspMsgEncoder { HexDumpBuffer = HexDumpEncoderBuffer, Logger = Logger });
                pipeline.AddLast("handler", new TcpClientChannelHandler { ChannelEvent = this });
            });
        }
    }
}
