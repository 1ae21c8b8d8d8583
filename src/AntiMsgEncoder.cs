/*
 * Encodes an outgoing AntiMsg into the output buffer and logs the bytes written. Any failure is
 * reported to the pipeline as an EncoderException and then rethrown, so the pending write fails as
 * well.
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
    public class AntiMsgEncoder : MessageToByteEncoder<AntiMsg>
    {
        public HexDumpType HexDumpBuffer { get; set; }
        public CiuLogger Logger { get; set; }

        protected override void Encode(IChannelHandlerContext context, AntiMsg message, IByteBuffer output)
        {
            try
            {
                message.Encode(output);
                Logger.Info("Send:" + output.HexDump(HexDumpBuffer));
            }
            catch (EncoderException e)
            {
                // Removes whatever the message had already written before it threw.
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
