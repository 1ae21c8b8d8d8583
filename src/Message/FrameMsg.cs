using DotNetty.Buffers;

namespace DRAVEVIA.CIU.Message
{
    /// <summary>
    /// A binary frame: 4 header bytes, a 2-byte big-endian length, then the body.
    /// </summary>
    public abstract class FrameMsg
    {
        public byte[] Header { get; set; }

        public byte[] Body { get; set; }

        /// <summary>
        /// The value written in the length field.
        /// </summary>
        protected abstract int FrameLength { get; }

        /// <summary>
        /// Reads one whole frame; the length field has already been used by the frame decoder.
        /// </summary>
        protected static T Read<T>(T message, IByteBuffer frame) where T : FrameMsg
        {
            message.Header = new byte[4];
            frame.ReadBytes(message.Header);
            frame.ReadUnsignedShort();
            message.Body = new byte[frame.ReadableBytes];
            frame.ReadBytes(message.Body);
            return message;
        }

        public void Encode(IByteBuffer output)
        {
            output.WriteBytes(Header);
            output.WriteShort(FrameLength);
            output.WriteBytes(Body);
        }
    }
}
