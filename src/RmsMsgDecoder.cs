/*
 * Decodes each inbound frame into one RmsMsg with RmsMsg.Create, logging the bytes as hex first. A
 * failure is sent through the pipeline as a DecoderException instead of being thrown.
 */
using DotNetty.Buffers;
using DotNetty.Codecs;
using DotNetty.Transport.Channels;
using System.Collections.Generic;
using DRAVEVIA.CIU.Common;
using DRAVEVIA.CIU.Logging;
using DRAVEVIA.CIU.Message;

namespace DRAVEVIA.CIU.Channels
{
    public class RmsMsgDecoder : ByteToMessageDecoder
    {
        public HexDumpType HexDumpBuffer { get; set; }

        public CiuLogger Logger { get; set; }

        protected override void Decode(IChannelHandlerContext context, IByteBuffer input, List<object> output)
        {
            Logger.Info($"Receive:{input.HexDump(HexDumpBuffer)}");
            try
            {
                output.Add(RmsMsg.Create(input));
            }
            catch (DecoderException ex)
            {
                context.FireExceptionCaught(ex);
            }
            catch (System.Exception ex)
            {
                context.FireExceptionCaught(new DecoderException(ex.Message, ex));
            }
            finally
            {
                // Clearing marks every byte as read, so a frame that failed to decode is dropped
                // rather than kept in the decoder's cumulation buffer.
                input.Clear();
            }
        }
    }
}
