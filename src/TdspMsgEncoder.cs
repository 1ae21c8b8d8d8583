/*
 * Writes an outbound TdspMsg into the buffer through its own Encode and logs the resulting bytes.
 * On failure the partly written output is cleared, and the error is sent down the pipeline as an
 * EncoderException toward OnExceptionCaught and also rethrown out of Encode.
 */
using System;
using DotNetty.Buffers;
using DotNetty.Codecs;
using DotNetty.Transport.Channels;
using DRAVEVIA.CIU.Common;
using DRAVEVIA.CIU.Logging;
using DRAVEVIA.CIU.Message;

namespace DRAVEVIA.CIU.Channels
{
    /// <summary>
    /// Tdsp协议二进制输出编码
    /// </summary>
    public class TdspMsgEncoder : MessageToByteEncoder<TdspMsg>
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

        #region 二进制输出解码

        protected override void Encode(IChannelHandlerContext context, TdspMsg message, IByteBuffer output)
        {
            try
            {
                // Only TdspMsg values reach here; MessageToByteEncoder passes other message types
                // on unchanged.
                message.Encode(output);
                Logger.Info("Send:" + output.HexDump(HexDumpBuffer));
            }
            catch (EncoderException e)
            {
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

        #endregion
    }
}
