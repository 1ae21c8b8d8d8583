using DotNetty.Buffers;

namespace DRAVEVIA.CIU.Message
{
    /// <summary>
    /// Cnrs message; its length field counts the whole frame.
    /// </summary>
    public class CnrsMsg : FrameMsg
    {
        protected override int FrameLength => 6 + Body.Length;

        public static CnrsMsg Create(IByteBuffer frame)
        {
            return Read(new CnrsMsg(), frame);
        }
    }
}
