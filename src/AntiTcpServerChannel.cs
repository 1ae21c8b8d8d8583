/*
 * Configures the server bootstrap for AntiMsg connections. Listen-socket options and optional
 * listener logging are set first. Then a per-connection initializer builds a fresh pipeline of
 * logging, idle detection, length-based framing, AntiMsg decoding and encoding, and a handler
 * reporting events back to this channel.
 */
using DotNetty.Codecs;
using DotNetty.Handlers.Logging;
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Channels;
using DRAVEVIA.CIU.Common;

namespace DRAVEVIA.CIU.Channels
{
    public class AntiTcpServerChannel : TcpServerChannel
    {
        protected override void InitBootstrap()
        {
            // Up to 100 pending connections may wait to be accepted.
            m_Bootstrap.Option(ChannelOption.SoBacklog, 100);
            // A positive BufferSize gives every accepted connection fixed-size read buffers; zero
            // or less keeps the default allocator.
            if (BufferSize > 0) m_Bootstrap.ChildOption(ChannelOption.RcvbufAllocator, new FixedRecvByteBufAllocator(BufferSize));

            // logging
            if (GlobalSettings.AppSettings.EnableInternalLogger)
                m_Bootstrap.Handler(new LoggingHandler("SRV-LSTN"));

            // Runs once per accepted connection, so each connection gets its own stateful decoder
            // and encoder instances.
            m_Bootstrap.ChildHandler(new ActionChannelInitializer<IChannel>(channel =>
            {
                IChannelPipeline pipeline = channel.Pipeline;

                // logging
                if (GlobalSettings.AppSettings.EnableInternalLogger)
                    pipeline.AddLast(new LoggingHandler("SRV-CONN"));
                
                // idle
                pipeline.AddLast(new IdleStateHandler(
                        MiscUtils.ToTimeSpan(ReaderIdleTime),
                        MiscUtils.ToTimeSpan(WriterIdleTime),
                        MiscUtils.ToTimeSpan(AllIdleTime)));

                // Same framing as the AntiMsg client: a length value of 20 means a 26-byte frame.
                pipeline.AddLast("frm_decoder", new LengthFieldBasedFrameDecoder(65535, 4, 2, 0, 0));
                pipeline.AddLast("msg_decoder", new AntiMsgDecoder { HexDumpBuffer = HexDumpDecoderBuffer , Logger = Logger  });
                pipeline.AddLast("msg_encoder", new AntiMsgEncoder { HexDumpBuffer = HexDumpEncoderBuffer , Logger = Logger });
                pipeline.AddLast("handler", new TcpServerChannelHandler { ChannelEvent = this });
            }));
        }
    }
}
