/*
 * Turns each inbound frame into one AccsMsg for the next handler. The raw bytes are logged as a
 * hex dump and parsed by AccsMsg.Create, and any parse failure goes down the pipeline as a
 * DecoderException rather than being thrown.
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
    public class AccsMsgDecoder : ByteToMessageDecoder
    {
        public HexDumpType HexDumpBuffer { get; set; }
        public CiuLogger Logger { get; set; }

        protected override void Decode(IChannelHandlerContext context, IByteBuffer input, List<object> output)
        {
            Logger.Info("Receive:" + input.HexDump(HexDumpBuffer));
            try
            {
                output.Add(AccsMsg.Create(input));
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
                // Clearing marks the whole buffer as consumed, whether or not parsing succeeded,
                // so no leftover bytes reach a later Decode call.
                input.Clear();
            }
        }
    }
}
