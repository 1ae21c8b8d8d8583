/*
 * Turns each inbound byte frame into a WmsMsg by reading the whole buffer as UTF-8 JSON, logging
 * it, deserializing it and passing the result down the pipeline. Failures are raised through the
 * pipeline's exception event as a DecoderException instead of being thrown.
 */
using DotNetty.Buffers;
using DotNetty.Codecs;
using DotNetty.Transport.Channels;
using System;
using System.Collections.Generic;
using System.Text;
using DRAVEVIA.CIU.Logging;
using DRAVEVIA.CIU.Message;

namespace DRAVEVIA.CIU.Channels
{
    /// <summary>
    /// NetCommTCP模块Tcp报文解析自定义
    /// </summary>
    /// <remarks>
    /// 继承类解析自定义业务接口。识别Buffer结构具体数据结构内容和长度数据；读取指定长度数据转换为指定类型数据对象Msg；传递给ChannelInboundHandler。
    /// </remarks>
    public class WmsMsgDecoder : ByteToMessageDecoder
    {
        public CiuLogger Logger { get; set; }

        protected override void Decode(IChannelHandlerContext context, IByteBuffer input, List<object> output)
        {
            var json = input.ToString(Encoding.UTF8);
            // Logger must be assigned before the first frame arrives.
            Logger.Info($"Receive:{json}");
            try
            {
                var msg = WmsMsg.Deserialize(json);
                if (msg == null)
                {
                    throw new DecoderException("Decode fail, Can not deserialize.");
                }
                output.Add(msg);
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
                // Clearing marks every byte as consumed even when decoding fails, so a bad frame
                // is dropped instead of being offered to the decoder again.
                input.Clear();
            }
        }
    }
}
