/*
 * Encodes each outgoing RmsMsg into the output buffer through the message's own Encode and logs
 * the bytes as hex. On failure it fires the exception down the pipeline, wrapped as an
 * EncoderException when needed, and rethrows so the write fails as well.
 */
using DotNetty.Buffers;
using DotNetty.Codecs;
using DotNetty.Transport.Channels;
using DRAVEVIA.CIU.Common;
using DRAVEVIA.CIU.Logging;
using DRAVEVIA.CIU.Message;

namespace DRAVEVIA.CIU.Channels
{
    public class RmsMsgEncoder : MessageToByteEncoder<RmsMsg>
    {
        public HexDumpType HexDumpBuffer { get; set; }

        public CiuLogger Logger { get; set; }

        protected override void Encode(IChannelHandlerContext context, RmsMsg message, IByteBuffer output)
        {
            try
            {
                message.Encode(output);
                Logger.Info($"Send:{output.HexDump(HexDumpBuffer)}");
            }
            catch (EncoderException ex)
            {
                // Discards any bytes already written for this message so a partial encoding is not
                // sent.
                output.Clear();
                context.FireExceptionCaught(ex);
                throw;
            }
            catch (System.Exception ex)
            {
                output.Clear();
                context.FireExceptionCaught(new EncoderException(ex.Message, ex));
                throw;
            }
        }
    }
}
