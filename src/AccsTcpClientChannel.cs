/*
 * Builds the pipeline for each client socket. Idle detection is added with AddFirst, so it sits
 * ahead of the optional logger. Then come length-based framing, AccsMsg decoding and encoding, and
 * a handler that reports events back to this channel. Inbound bytes pass the framer, the decoder
 * and then the handler, while messages the handler writes go back through the encoder.
 */
using DotNetty.Codecs;
using DotNetty.Handlers.Logging;
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;
using DRAVEVIA.CIU.Common;

namespace DRAVEVIA.CIU.Channels
{
    public class AccsTcpClientChannel : TcpClientChannel
    {
        protected override IChannelHandler InitPipeline()
        {
            return new ActionChannelInitializer<ISocketChannel>(channel =>
            {
                IChannelPipeline pipeline = channel.Pipeline;

                // idle
                pipeline.AddFirst(new IdleStateHandler(
                        MiscUtils.ToTimeSpan(ReaderIdleTime),
                        MiscUtils.ToTimeSpan(WriterIdleTime),
                        MiscUtils.ToTimeSpan(AllIdleTime)));
                // logging
                if (GlobalSettings.AppSettings.EnableInternalLogger)
                    pipeline.AddLast(new LoggingHandler());

                // Frames are at most 65535 bytes. The 2-byte length sits at offset 4, and the -6
                // adjustment makes it count the whole frame: a value of 20 yields a 20-byte frame
                // with the header kept.
                pipeline.AddLast("frm_decoder", new LengthFieldBasedFrameDecoder(65535, 4, 2, -6, 0));
                pipeline.AddLast("msg_decoder", new AccsMsgDecoder { HexDumpBuffer = HexDumpDecoderBuffer , Logger = Logger  });
                pipeline.AddLast("msg_encoder", new AccsMsgEncoder { HexDumpBuffer = HexDumpEncoderBuffer , Logger = Logger });
                pipeline.AddLast("handler", new TcpClientChannelHandler { ChannelEvent = this });
            });
        }
    }
}
