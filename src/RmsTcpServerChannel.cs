/*
 * Configures the inherited server bootstrap for the RMS protocol: a listen backlog of 100, an
 * optional fixed receive buffer size and optional DotNetty logging handlers. Each accepted
 * connection gets a pipeline of idle detection, length-field framing, RmsMsg decoding and
 * encoding, and a TcpServerChannelHandler that reports events back to this channel object.
 */
using DotNetty.Codecs;
using DotNetty.Handlers.Logging;
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Channels;
using DRAVEVIA.CIU.Common;

namespace DRAVEVIA.CIU.Channels
{
    public class RmsTcpServerChannel : TcpServerChannel
    {
        protected override void InitBootstrap()
        {
            _ = m_Bootstrap.Option(ChannelOption.SoBacklog, 100);

            if (BufferSize > 0)
            {
                // Applied only when BufferSize is positive; each read then uses a buffer of
                // exactly BufferSize bytes.
                _ = m_Bootstrap.ChildOption(ChannelOption.RcvbufAllocator, new FixedRecvByteBufAllocator(BufferSize));
            }

            if (GlobalSettings.AppSettings.EnableInternalLogger)
            {
                _ = m_Bootstrap.Handler(new LoggingHandler("SRV-LSTN"));
            }

            _ = m_Bootstrap.ChildHandler(new ActionChannelInitializer<IChannel>(channel =>
            {
                IChannelPipeline pipeline = channel.Pipeline;

                if (GlobalSettings.AppSettings.EnableInternalLogger)
                {
                    pipeline.AddLast(new LoggingHandler("SRV-CONN"));
                }

                pipeline.AddLast(new IdleStateHandler(MiscUtils.ToTimeSpan(ReaderIdleTime), MiscUtils.ToTimeSpan(WriterIdleTime), MiscUtils.ToTimeSpan(AllIdleTime)));
                // Max frame 65535; a 2-byte length at offset 4 counts the whole frame, since the
                // -6 adjustment cancels the 6 header bytes. Example: length value 20 gives 20 - 6
                // + 6 = 20 bytes, passed on unstripped.
                pipeline.AddLast("frm_decoder", new LengthFieldBasedFrameDecoder(65535, 4, 2, -6, 0));
                // Placed after the frame decoder so each Decode call sees exactly one whole frame.
                pipeline.AddLast("msg_decoder", new RmsMsgDecoder { HexDumpBuffer = HexDumpDecoderBuffer, Logger = Logger });
                pipeline.AddLast("msg_encoder", new RmsMsgEncoder { HexDumpBuffer = HexDumpEncoderBuffer, Logger = Logger });
                pipeline.AddLast("handler", new TcpServerChannelHandler() { ChannelEvent = this});
            }));
        }
    }
}
