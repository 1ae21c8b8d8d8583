/*
 * Wraps raw bytes: decoding copies every readable byte into Data and advances the buffer's reader
 * index, and encoding writes Data back unchanged.
 */
using DotNetty.Buffers;

namespace DRAVEVIA.CIU.Message
{
    /// <summary>
    /// Vms bytes, carried with no framing.
    /// </summary>
    public class VmsMsg
    {
        public byte[] Data { get; set; }

        public static VmsMsg CreateInput(IByteBuffer input)
        {
            byte[] data = new byte[input.ReadableBytes];
            input.ReadBytes(data);
            return new VmsMsg { Data = data };
        }

        public void Encode(IByteBuffer output)
        {
            output.WriteBytes(Data);
        }
    }
}
