/*
 * Configures the listener and gives each accepted connection the Vms pipeline, which ends in a
 * TcpServerChannelHandler that reports events back to this server.
 */
using DotNetty.Handlers.Logging;
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Channels;
using DRAVEVIA.CIU.Common;

namespace DRAVEVIA.CIU.Channels
{
    /// <summary>
    /// Vms TCP服务通道.
    /// </summary>
    public class VmsTcpServerChannel : TcpServerChannel
    {
        /// <summary>
        /// 初始化Bootstrap
        /// </summary>
        protected override void InitBootstrap()
        {
            // At most 100 pending connections wait in the accept queue; with BufferSize set, each
            // read uses a buffer of exactly that size.
            m_Bootstrap.Option(ChannelOption.SoBacklog, 100);
            if (BufferSize > 0)
            {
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
                
                // No frame decoder comes first, so each decode sees whatever bytes have arrived
                // since the last call, and the decoder then discards them.
                pipeline.AddLast("msg_decoder", new VmsMsgDecoder { HexDumpBuffer = HexDumpDecoderBuffer, Logger = Logger });
                pipeline.AddLast("msg_encoder", new VmsMsgEncoder { HexDumpBuffer = HexDumpEncoderBuffer, Logger = Logger });
                // Inbound data flows toward this handler, and its writes pass back out through
                // VmsMsgEncoder.
                pipeline.AddLast("handler", new TcpServerChannelHandler { ChannelEvent = this });
            }));
        }
    }
}
