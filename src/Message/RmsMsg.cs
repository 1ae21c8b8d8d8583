using DotNetty.Buffers;

namespace DRAVEVIA.CIU.Message
{
    /// <summary>
    /// Rms message; its length field counts the whole frame.
    /// </summary>
    public class RmsMsg : FrameMsg
    {
        protected override int FrameLength => 6 + Body.Length;

        public static RmsMsg Create(IByteBuffer frame)
        {
            return Read(new RmsMsg(), frame);
        }
    }
}
