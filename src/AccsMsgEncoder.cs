/*
 * Writes an outgoing AccsMsg into the output buffer and logs the resulting bytes as a hex dump. On
 * failure, the exception is reported to the pipeline as an EncoderException and also rethrown, so
 * the write itself fails.
 */
using DotNetty.Buffers;
using DotNetty.Codecs;
using DotNetty.Transport.Channels;
using System;
using DRAVEVIA.CIU.Common;
using DRAVEVIA.CIU.Logging;
using DRAVEVIA.CIU.Message;

namespace DRAVEVIA.CIU.Channels
{
    public class AccsMsgEncoder : MessageToByteEncoder<AccsMsg>
    {
        public HexDumpType HexDumpBuffer { get; set; }
        public CiuLogger Logger { get; set; }

        protected override void Encode(IChannelHandlerContext context, AccsMsg message, IByteBuffer output)
        {
            try
            {
                message.Encode(output);
                Logger.Info("Send:" + output.HexDump(HexDumpBuffer));
            }
            catch (EncoderException e)
            {
                // Discards any bytes the message wrote before it failed, so no half-encoded
                // message is left in the output.
                output.Clear();
                context.FireExceptionCaught(e);
                throw;
            }
            catch (Exception e)
            {
                output.Clear();
                context.FireExceptionCaught(new EncoderException(e.Message, e));
                throw;
            }
        }
    }
}
