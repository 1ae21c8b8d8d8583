/*
 * Builds each client socket's pipeline: optional logging, idle detection, length-based framing,
 * CnrsMsg decoding and encoding, and a handler that reports events back to this channel. Bytes
 * read flow through the framer and decoder to the handler, and messages the handler writes pass
 * back through the encoder.
 */
using DotNetty.Codecs;
using DotNetty.Handlers.Logging;
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;
using DRAVEVIA.CIU.Common;

namespace DRAVEVIA.CIU.Channels
{
    public class CnrsTcpClientChannel : TcpClientChannel
    {
        protected override IChannelHandler InitPipeline()
        {
            return new ActionChannelInitializer<ISocketChannel>(channel =>
            {
                IChannelPipeline pipeline = channel.Pipeline;

                // logging
                if (GlobalSettings.AppSettings.EnableInternalLogger)
                    pipeline.AddLast(new LoggingHandler());

                // idle
                pipeline.AddLast(new IdleStateHandler(
                        MiscUtils.ToTimeSpan(ReaderIdleTime),
                        MiscUtils.ToTimeSpan(WriterIdleTime),
                        MiscUtils.ToTimeSpan(AllIdleTime)));

                // Frames are at most 65535 bytes. With the -6 adjustment, the 2-byte length at
                // offset 4 counts the whole frame: a value of 20 gives a 20-byte frame with the
                // header kept.
                pipeline.AddLast("frm_decoder", new LengthFieldBasedFrameDecoder(65535, 4, 2, -6, 0));
                pipeline.AddLast("msg_decoder", new CnrsMsgDecoder { HexDumpBuffer = HexDumpDecoderBuffer , Logger = Logger  });
                pipeline.AddLast("msg_encoder", new CnrsMsgEncoder { HexDumpBuffer = HexDumpEncoderBuffer , Logger = Logger });
                pipeline.AddLast("handler", new TcpClientChannelHandler { ChannelEvent = this });
            });
        }
    }
}
