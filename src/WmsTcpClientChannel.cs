/*
 * Builds the pipeline for each client socket: optional DotNetty logging, idle detection, JSON
 * framing, WmsMsg decoding and encoding, and finally a handler that reports events back to this
 * channel.
 */
using DotNetty.Codecs.Json;
using DotNetty.Handlers.Logging;
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;
using DRAVEVIA.CIU.Common;

namespace DRAVEVIA.CIU.Channels
{
    public class WmsTcpClientChannel : TcpClientChannel
    {
        protected override IChannelHandler InitPipeline()
        {
            return new ActionChannelInitializer<ISocketChannel>((channel) =>
            {
                var pipeline = channel.Pipeline;
                if (GlobalSettings.AppSettings.EnableInternalLogger)
                {
                    pipeline.AddLast(new LoggingHandler());
                }

                pipeline.AddLast(
                    new IdleStateHandler(ReaderIdleTime.ToTimeSpan(), WriterIdleTime.ToTimeSpan(), AllIdleTime.ToTimeSpan())
                );
                // Cuts the byte stream into single JSON objects of at most 65535 bytes, so the
                // next decoder receives one whole object per call.
                pipeline.AddLast("json_decoder", new JsonObjectDecoder(65535));
                pipeline.AddLast("msg_decoder", new WmsMsgDecoder() { Logger = Logger });
                pipeline.AddLast("msg_encoder", new WmsMsgEncoder() { Logger = Logger });
                // Added last, so inbound data reaches it already decoded, and its outbound writes
                // travel back through the encoder.
                pipeline.AddLast("handler", new TcpClientChannelHandler() { ChannelEvent = this });
            });
        }
    }
}
