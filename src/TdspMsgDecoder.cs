/*
 * Turns each inbound buffer into one TdspMsg through TdspMsg.Create, logging the raw bytes first
 * in the configured hex dump form. Parse failures are not thrown; they go down the pipeline as a
 * DecoderException and reach the server's OnExceptionCaught.
 */
using System;
using System.Collections.Generic;
using DotNetty.Buffers;
using DotNetty.Codecs;
using DotNetty.Transport.Channels;
using DRAVEVIA.CIU.Common;
using DRAVEVIA.CIU.Logging;
using DRAVEVIA.CIU.Message;

namespace DRAVEVIA.CIU.Channels
{
    /// <summary>
    /// Tdsp二进制输入解码
    /// </summary>
    public class TdspMsgDecoder : ByteToMessageDecoder
    {
        #region 属性.

        /// <summary>
        /// 收发缓存内容是否需要转换为16进制输出.
        /// </summary>
        public HexDumpType HexDumpBuffer { get; set; }

        /// <summary>
        /// Logger service
        /// </summary>
        public CiuLogger Logger { get; set; }

        #endregion

        #region Decoder实现

        protected override void Decode(IChannelHandlerContext context, IByteBuffer input, List<object> output)
        {
            Logger.Info("Receive:" + input.HexDump(HexDumpBuffer));
            try
            {
                output.Add(TdspMsg.Create(input));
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
                // Clearing drops every byte, parsed or not, and leaves nothing readable, so each
                // call yields at most one message.
                input.Clear();
            }
        }

        #endregion
    }
}
