/*
 * Writes each outbound WmsMsg as its serialized JSON in ASCII and logs it with its transaction id.
 * On any failure it clears the partial output, fires the exception event wrapped as an
 * EncoderException and rethrows, so the write itself fails.
 */
using DotNetty.Buffers;
using DotNetty.Codecs;
using DotNetty.Transport.Channels;
using System;
using System.Text;
using DRAVEVIA.CIU.Logging;
using DRAVEVIA.CIU.Message;

namespace DRAVEVIA.CIU.Channels
{
    /// <summary>
    /// NetCommTCP模块Tcp报文编码自定义
    /// </summary>
    /// <remarks>
    /// 对类型数据对象Msg转换为指定格式数据Buffer。
    /// </remarks>
    public class WmsMsgEncoder : MessageToByteEncoder<WmsMsg>
    {
        public CiuLogger Logger { get; set; }

        protected override void Encode(IChannelHandlerContext context, WmsMsg message, IByteBuffer output)
        {
            try
            {
                var json = message.Serialize();
                output.WriteString(json, Encoding.ASCII);
                // This runs only after the write succeeds, so a failed message is never logged as
                // sent.
                Logger.Info($"Send {message.GetTransId()}:{json}");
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
    }
}
