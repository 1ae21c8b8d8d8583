/*
 * Configures the listener and gives each accepted connection the Tdsp pipeline, which ends in a
 * TcpServerChannelHandler that reports events back to this server.
 */
using DotNetty.Codecs;
using DotNetty.Handlers.Logging;
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Channels;
using DRAVEVIA.CIU.Common;

namespace DRAVEVIA.CIU.Channels
{
    /// <summary>
    /// Tdsp TCP服务通道.
    /// </summary>
    public class TdspTcpServerChannel : TcpServerChannel
    {
        /// <summary>
        /// 初始化Bootstrap
        /// </summary>
        protected override void InitBootstrap()
        {
            // At most 100 pending connections wait in the accept queue.
            m_Bootstrap.Option(ChannelOption.SoBacklog, 100);
            if (BufferSize > 0)
            {
                // With BufferSize set, each read uses a buffer of exactly that many bytes; zero or
                // less keeps the default allocator.
                m_Bootstrap.ChildOption(ChannelOption.RcvbufAllocator, new FixedRecvByteBufAllocator(BufferSize));
            }

            if (GlobalSettings.AppSettings.EnableInternalLogger)
            {
                // Logs events of the listening channel, while the SRV-CONN handler below logs each
                // connection.
                m_Bootstrap.Handler(new LoggingHandler("SRV-LSTN"));
            }

            m_Bootstrap.ChildHandler(new ActionChannelInitializer<IChannel>(channel =>
            {
                IChannelPipeline pipeline = channel.Pipeline;

                if (GlobalSettings.AppSettings.EnableInternalLogger)
                {
                    pipeline.AddLast(new LoggingHandler("SRV-CONN"));
                }

                // Idle events reach OnChannelIdle, which closes the connection.
                pipeline.AddLast(new IdleStateHandler(
                        ReaderIdleTime.ToTimeSpan(),
                        WriterIdleTime.ToTimeSpan(),
                        AllIdleTime.ToTimeSpan()));

                // Splits the stream into whole frames by the 2-byte length at offset 4, which
                // counts the entire frame; a field of 20 yields a 20-byte frame with its header
                // kept.
                pipeline.AddLast("frm_decoder", new LengthFieldBasedFrameDecoder(65535, 4, 2, -6, 0));
                pipeline.AddLast("msg_decoder", new TdspMsgDecoder { HexDumpBuffer = HexDumpDecoderBuffer, Logger = Logger });
                pipeline.AddLast("msg_encoder", new TdspMsgEncoder { HexDumpBuffer = HexDumpEncoderBuffer, Logger = Logger });
                // Inbound data flows toward this handler, and its writes go back out through the
                // encoder above it.
                pipeline.AddLast("handler", new TcpServerChannelHandler { ChannelEvent = this });
            }));
        }
    }
}
