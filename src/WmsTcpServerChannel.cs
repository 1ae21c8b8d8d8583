/*
 * Configures the server bootstrap so that each accepted connection gets idle detection, JSON
 * framing, WmsMsg decoding and encoding, and a handler that reports events back to this channel.
 */
using DotNetty.Codecs.Json;
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Channels;
using DRAVEVIA.CIU.Common;

namespace DRAVEVIA.CIU.Channels
{
    public class WmsTcpServerChannel : TcpServerChannel
    {
        protected override void InitBootstrap()
        {
            // Allows up to 100 pending connections in the accept queue.
            m_Bootstrap.Option(ChannelOption.SoBacklog, 100);
            // The child handler applies to each accepted connection. Unlike the client pipeline,
            // it never adds a logging handler.
            m_Bootstrap.ChildHandler(new ActionChannelInitializer<IChannel>((channel) =>
            {
                var pipeline = channel.Pipeline;
                pipeline.AddLast(
                    new IdleStateHandler(ReaderIdleTime.ToTimeSpan(), WriterIdleTime.ToTimeSpan(), AllIdleTime.ToTimeSpan())
                    );
                pipeline.AddLast("json_decoder", new JsonObjectDecoder(65535));
                pipeline.AddLast("msg_decoder", new WmsMsgDecoder() { Logger = Logger });
                pipeline.AddLast("msg_encoder", new WmsMsgEncoder() { Logger = Logger });
                pipeline.AddLast("handler", new TcpServerChannelHandler() { ChannelEvent = this });
            }));
        }
    }
}
