/*
 * Turns each inbound frame into one CnrsMsg for the next handler. The frame is logged as a hex
 * dump and parsed by CnrsMsg.Create, and any exception is fired down the pipeline as a
 * DecoderException rather than thrown out of Decode.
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
    public class CnrsMsgDecoder : ByteToMessageDecoder
    {
        public HexDumpType HexDumpBuffer { get; set; }
        public CiuLogger Logger { get; set; }

        protected override void Decode(IChannelHandlerContext context, IByteBuffer input, List<object> output)
        {
            Logger.Info("Receive:" + input.HexDump(HexDumpBuffer));
            try
            {
                output.Add(CnrsMsg.Create(input));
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
                // Clearing consumes the whole buffer even after a failed parse, so no bytes linger
                // for a later call.
                input.Clear();
            }
        }
    }
}
