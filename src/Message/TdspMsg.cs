using DotNetty.Buffers;

namespace DRAVEVIA.CIU.Message
{
    /// <summary>
    /// Tdsp message; its length field counts the whole frame.
    /// </summary>
    public class TdspMsg : FrameMsg
    {
        protected override int FrameLength => 6 + Body.Length;

        public static TdspMsg Create(IByteBuffer frame)
        {
            return Read(new TdspMsg(), frame);
        }
    }
}
