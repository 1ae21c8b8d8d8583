/*
 * Configures the server bootstrap for console connections. It sets listen options and optional
 * listener logging, then a per-connection initializer that adds logging, idle detection,
 * ConsoleMsg decoding and encoding, and a handler that reports events back to this channel.
 */
using DotNetty.Handlers.Logging;
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Channels;
using DRAVEVIA.CIU.Common;

namespace DRAVEVIA.CIU.Channels
{
    public class ConsoleTcpServerChannel : TcpServerChannel
    {
        protected override void InitBootstrap()
        {
            // Up to 100 connections may queue for accept.
            m_Bootstrap.Option(ChannelOption.SoBacklog, 100);
            // When BufferSize is positive, each accepted connection reads into fixed-size buffers
            // of that size.
            if (BufferSize > 0) m_Bootstrap.ChildOption(ChannelOption.RcvbufAllocator, new FixedRecvByteBufAllocator(BufferSize));

            // logging
            if (GlobalSettings.AppSettings.EnableInternalLogger)
                m_Bootstrap.Handler(new LoggingHandler("SRV-LSTN"));

            // Each accepted connection runs this once, getting its own decoder and encoder.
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

                // There is no frame decoder, so whatever bytes have arrived when the decoder runs
                // are parsed as one message.
                pipeline.AddLast("msg_decoder", new ConsoleMsgDecoder { HexDumpBuffer = HexDumpDecoderBuffer , Logger = Logger  });
                pipeline.AddLast("msg_encoder", new ConsoleMsgEncoder { HexDumpBuffer = HexDumpEncoderBuffer , Logger = Logger });
                pipeline.AddLast("handler", new TcpServerChannelHandler { ChannelEvent = this });
            }));
        }
    }
}
