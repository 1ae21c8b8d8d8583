/*
 * Turns each inbound frame into one AntiMsg for the next handler. The raw bytes are logged as a
 * hex dump and parsed by AntiMsg.Create, and any parse failure is fired down the pipeline as a
 * DecoderException instead of escaping Decode.
 */
using DotNetty.Buffers;
using DotNetty.Codecs;
using DotNetty.Transport.Channels;
using System;
using System.Collections.Generic;
using DRAVEVIA.CIU.Common;
using DRAVEVIA.CIU.Logging;
using DRAVEVIA.CIU.Message;

namespace DRAVEVIA.CIU.Channels
{
    class AntiMsgDecoder : ByteToMessageDecoder
    {
        public HexDumpType HexDumpBuffer { get; set; }
        public CiuLogger Logger { get; set; }

        protected override void Decode(IChannelHandlerContext context, IByteBuffer input, List<object> output)
        {
            Logger.Info("Receive:" + input.HexDump(HexDumpBuffer));
            try
            {
                output.Add(AntiMsg.Create(input));
            }
            catch (DecoderException e)
            {
                context.FireExceptionCaught(e);
            }
            catch (Exception e)
            {
                context.FireExceptionCaught(new DecoderException(e.Message, e));
            }
            finally
            {
                // Clearing treats the whole buffer as consumed on success and on failure alike, so
                // nothing is carried over to the next call.
                input.Clear();
            }
        }
    }
}
