/*
 * Encodes an outgoing ConsoleMsg into the output buffer and logs the result. Failures are fired to
 * the pipeline as EncoderException and rethrown, so the write fails too.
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
    public class ConsoleMsgEncoder : MessageToByteEncoder<ConsoleMsg>
    {
        public HexDumpType HexDumpBuffer { get; set; }
        public CiuLogger Logger { get; set; }

        protected override void Encode(IChannelHandlerContext context, ConsoleMsg message, IByteBuffer output)
        {
            try
            {
                message.Encode(output);
                Logger.Info("Send:" + output.HexDump(HexDumpBuffer));
            }
            catch (EncoderException e)
            {
                // Discards any bytes the failed encode had already written.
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
